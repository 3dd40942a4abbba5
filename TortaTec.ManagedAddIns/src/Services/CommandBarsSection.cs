/*
 * Defines the XmlSerializer shape of a commandBars configuration element: a list of commandBar
 * entries, each naming a parent bar with an optional offset, delete flag and version range, and
 * holding an ordered mix of button, popup and comboBox children. Popups hold the same mix, so
 * menus can nest to any depth.
 */
using System;
using System.Xml.Serialization;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// Serializable class describing the configuration section.
	/// </summary>
	/// <example>
	/// <code>
	/// <![CDATA[
	/// <commandBars>
	/// 	<commandBar name="Standard">
	/// 		<button caption="Read" icon="MultipleDocuments_16x.ico" command="Tasks2003Debugger.Connect.Read"/>
	/// 	</commandBar>
	/// </commandBars>
	/// 
	/// ]]>
	/// </code>
	/// </example>
	[Serializable]
	[XmlRoot("commandBars")]
	public class CommandBarsSection
	{
		/// <summary>
		/// Defaults to an empty array, so a commandBars element with no children still yields a
		/// usable section.
		/// </summary>
		[XmlElement("commandBar")]
		public CommandBar[] commandBars = new CommandBar[0];

		[Serializable]
		public class CommandBar
		{
			[XmlAttribute]
			public string name;
			
			[XmlAttribute]
			public string parent;

			/// <summary>
			/// Added to the found top-level bar's index to select a neighbouring bar; 0 keeps the
			/// named bar.
			/// </summary>
			[XmlAttribute]
			public int offset = 0;

			[XmlAttribute]
			public bool delete = false;

			/// <summary>
			/// Either "min" or "min-max", compared against the DTE version; when absent, the entry
			/// applies to every version.
			/// </summary>
			[XmlAttribute]
			public string version;

			/// <summary>
			/// The element name chooses the deserialized type, and document order is kept in the
			/// list.
			/// </summary>
			[XmlElement("popup", typeof(Popup))]
			[XmlElement("button", typeof(Button))]
			[XmlElement("comboBox", typeof(ComboBox))]
			public System.Collections.IList controls = new System.Collections.ArrayList();
		}

		[Serializable]
		public class Button
		{
			[XmlAttribute]
			public string caption;

			[XmlAttribute]
			public string icon;

			/// <summary>
			/// Insertion position on the parent; when afterCommand is set it counts relative to the
			/// matched control instead.
			/// </summary>
			[XmlAttribute]
			public int position;

			[XmlAttribute]
			public string command;

			[XmlAttribute]
			public string afterCommand;

			[XmlAttribute]
			public bool beginGroup;
		}

		[Serializable]
		public class Popup
		{
			[XmlAttribute]
			public string caption;

			[XmlAttribute]
			public int position;

			[XmlAttribute]
			public string afterCommand;
			
			[XmlAttribute]
			public bool beginGroup;

			[XmlElement("popup", typeof(Popup))]
			[XmlElement("button", typeof(Button))]
			[XmlElement("comboBox", typeof(ComboBox))]
			public System.Collections.IList controls = new System.Collections.ArrayList();
		}

		[Serializable]
		public class ComboBox
		{
			[XmlAttribute]
			public string caption;
			
			[XmlAttribute]
			public int width;
			
			[XmlAttribute]
			public bool beginGroup;
		}
	}
}
