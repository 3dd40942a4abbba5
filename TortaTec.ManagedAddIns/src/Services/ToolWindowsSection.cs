using System;
using System.Xml.Serialization;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// Represents the toolWindows element in services description.
	/// This class is used as a serializable data sctructure of the data descriped in xml,
	/// therefore all fields are public and all methods are omitted.
	/// </summary>
	[Serializable]
	[XmlRootAttribute("toolWindows")]
	public class ToolWindowsSection
	{
		[XmlElementAttribute("toolWindow")]
		public ToolWindow[] toolWindows;

		[Serializable]
		public class ToolWindow
		{
			[XmlAttribute]
			public string name;

			[XmlAttribute]
			public string type;

			[XmlAttribute]
			public string caption;

			[XmlAttribute]
			public bool child;

			[XmlAttribute]
			public string icon;
		}
	}
}
