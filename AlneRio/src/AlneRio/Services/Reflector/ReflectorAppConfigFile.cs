/*
 * Loads application configuration XML from a reader and reports whether a given runtime version
 * appears among its startup supportedRuntime entries.
 */
using System.IO;
using System.Xml;

namespace AlneRio.Services.Reflector
{
	public class ReflectorAppConfigFile
	{
		private XmlDocument doc;

		public ReflectorAppConfigFile(TextReader reader)
		{
			doc = new XmlDocument();
			// A null resolver keeps the load from fetching external resources referenced by the
			// XML.
			doc.XmlResolver = null;
			doc.Load(reader);
		}

		public bool IsSupportedRuntime(string version)
		{
			XmlNodeList nodeList = doc.SelectNodes("/configuration/startup/supportedRuntime/@version");
			foreach (XmlAttribute supportedRuntime in nodeList)
			{
				// The match is exact and case-sensitive, so "v4.0" does not match "v4.0.30319".
				if (supportedRuntime.Value == version) return true;
			}
			return false;
		}
	}
}
