/*
 * Configuration handler returning the object a 'dte' element names: an instance of its type, else
 * of the COM class named by progId, else the current AppDomain's data under domainData, else null.
 */
using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace TortaTec.ManagedAddIns.Services {
	[Serializable]
	[XmlRoot("dte")]
	public class DteSection {
		[XmlAttribute]
		public string type;
		[XmlAttribute]
		public string progId;
		[XmlAttribute]
		public string domainData;
	}
	
	
	public class DteSectionHandler : IConfigurationSectionHandler {
		#region IConfigurationSectionHandler Members


		public object Create(
			object parent,
			object configContext,
			System.Xml.XmlNode section) {

			XmlSerializer ser = new XmlSerializer(typeof(DteSection));
			// The section node itself must be the 'dte' root element; type wins over progId, which
			// wins over domainData, and failed type lookups throw.
			XmlReader reader = new XmlNodeReader(section);
			DteSection sec = (DteSection) ser.Deserialize(reader);

			if (sec.type != null) {
				Type type = Type.GetType(sec.type, true);
				return Activator.CreateInstance(type);
			} else if (sec.progId != null) {
				Type type = Type.GetTypeFromProgID(sec.progId, true);
				return Activator.CreateInstance(type);
			} else if (sec.domainData != null) {
				return AppDomain.CurrentDomain.GetData(sec.domainData);
			} else return null;			
		}
		#endregion
	}
}
