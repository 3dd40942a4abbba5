/*
 * XML-serializable form of the services element: an array of service entries with type, section
 * and class attributes, with any other attributes and one extra child element kept as raw XML.
 */
using System;
using System.Xml.Serialization;

namespace TortaTec.ManagedAddIns.Services
{
	[Serializable]
	[XmlRoot("services")]
	public class ServicesSection
	{
		/// <summary>
		/// Starts as an empty array, so a newly built instance has no null list.
		/// </summary>
		[XmlElement("service")]
		public Service[] services = new Service[]{};

		[Serializable]
		[XmlRoot("service")]
		public class Service
		{
			[XmlAttribute]
			public string type;
			[XmlAttribute]
			public string section;
			/// <summary>
			/// The @ prefix only escapes the keyword; the XML attribute is named class.
			/// </summary>
			[XmlAttribute]
			public string @class;
			[XmlAnyAttribute]
			public System.Xml.XmlAttribute[] anyAttribute;
			[XmlAnyElement]
			public System.Xml.XmlElement anyElement;
		}
	}
}
