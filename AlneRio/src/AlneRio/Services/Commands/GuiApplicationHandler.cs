/*
 * Reads the applicationName attribute of a configuration section and wraps it in a
 * GuiApplicationTarget for that runner.
 */
using System.Xml;
using System.Configuration;

namespace AlneRio.Services.Commands
{
    public class GuiApplicationHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlElement elem = (XmlElement)section;

            string applicationName = elem.GetAttribute("applicationName");   
         
            return new GuiApplicationTarget(applicationName);
        }
    }
}
