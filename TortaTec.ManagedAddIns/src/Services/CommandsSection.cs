using System;
using System.Xml.Serialization;
using System.Xml;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// Serializable class describing the configuration section.
	/// </summary>
	/// <example>
	/// <code>
	/// <![CDATA[
	/// <commands>
    /// <command name="Tasks2003Debugger.Connect.Insert2"
    ///   target="Commands.Read"
    ///   handler="TortaTec.Tasks2003Debugger.InsertTasksCommand.QueryStatus"
    ///   type="Managed"
    ///   method="InitData"
    ///   initializeData="TortaTec.Tasks2003Debugger.InsertTasksCommand, TortaTec.Tasks2003Debugger, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"
    ///   marshal="true"
    /// />
    /// <command
    ///   name="Tasks2003Debugger.Connect.Write"
    ///   handler="TortaTec.Tasks2003Debugger.WriteTasksCommand.Process"
    ///   buttonText="Write"
    ///   tooltip="Writes tasks back to tasks file"
    ///   icon="WriteFile.ico"
    ///   delete='true'
    ///   binding="Global::Ctrl+Alt+I"
    /// />
	/// </commands>
	/// ]]>
	/// </code>
	/// </example>
	[Serializable]
	[XmlRoot("commands")]
	public class CommandsSection
	{
		[XmlElement("command")]
		public Command[] commands = new Command[0];

		[Serializable]
		public class Command
		{
			[XmlAttribute]
			public string name;

			[XmlAttribute]
			public string target;

			[XmlAttribute]
			public string handler;

			[XmlAttribute]
			public string type;

			[XmlAttribute]
			public string method;

			[XmlAttribute]
			public bool marshal;

			[XmlAttribute]
			public string initializeData;

			[XmlAttribute]
			public string buttonText;

			[XmlAttribute]
			public string tooltip;

			[XmlAttribute]
			public string icon;

			[XmlAttribute]
			public int msoIcon;

			[XmlAttribute]
			public string binding;

			[XmlAttribute]
			public bool disabled;

			[XmlAttribute]
			public bool delete = false;

			[XmlAnyAttribute]
			public XmlAttribute[] anyAttributes;

			[XmlAnyElement]
			public XmlElement[] anyElements;
		}
	}
}
