/*
 * Configuration section handler that turns the services section into a ServiceConfiguration,
 * tracing entry, any error, and exit to the debug output.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Configuration;
using System.Xml;

#endregion

namespace TortaTec.ManagedAddIns.Services
{
	public class ServicesSectionHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, System.Xml.XmlNode section)
		{
			try
			{
				Debug.WriteLine("ServicesSectionHandler.Create");
				return new ServiceConfiguration((XmlElement)section);
			}
			catch (Exception e)
			{
				Debug.WriteLine(e,"ServicesSectionHandler.Create");
				// A bare throw keeps the original stack trace for the configuration system.
				throw;
			}
			finally
			{
				Debug.WriteLine("End","ServicesSectionHandler.Create");
			}
		}
	}
}
