/*
 * Builds Visual Studio command bars from configuration. The configuration system calls Create with
 * the services node, which deserializes its commandBars child; later, when the component is sited,
 * the Site setter pulls the DTE, AddIn, IconsService and the required CommandsService from the
 * site and immediately builds every bar. Create must therefore run before siting, or nothing is
 * built. Each bar entry is filtered by DTE version and then either deletes the bar found at its
 * parent path or adds its controls, recursing into popups; a failing bar or control is written to
 * debug output and skipped.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using TortaTec.ManagedAddIns.CommandBars;
using EnvDTE;
using System.ComponentModel;

namespace TortaTec.ManagedAddIns.Services
{
	/// <summary>
	/// Parses the &gt;ManagedAddIn&lt;/services/CommandBarsService element and provides methods
	/// to create the described command bars.
	/// </summary>
	public class CommandBarsService : Component, IConfigurationSectionHandler
	{
		private CommandBarsSection _commandBarsSection;
		private EnvDTE.DTE _dte;
		private EnvDTE.AddIn _addIn;
		private CommandsService _commandsService;
		private IconsService _iconsService;

		#region IConfigurationSectionHandler Members

		/// <summary>
		/// Returns the handler itself as the configuration object; throws if the node has no
		/// commandBars child.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(CommandBarsSection));
			XmlElement asConfigElement = (XmlElement)section.SelectSingleNode("commandBars");
			if (asConfigElement == null)
				throw new ApplicationException("No 'commandBars' element defined for CommandBarsService");
			XmlReader reader = new XmlNodeReader(asConfigElement);

			_commandBarsSection = (CommandBarsSection)serializer.Deserialize(reader);
			return this;
		}

		public override ISite Site {
			get { return base.Site; }
			// Assigning null only clears the base site and builds nothing.
			set {
				base.Site = value;
				if (value != null) {
					// Component.GetService goes through the site just assigned, so these lookups
					// need a non-null site.
					_dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
					_addIn = (EnvDTE.AddIn)GetService(typeof(EnvDTE.AddIn));
					_iconsService = (IconsService)GetService(typeof(IconsService));
					_commandsService = (CommandsService)GetService(typeof(CommandsService));
					if (_commandsService == null)
						throw new ApplicationException("CommandBarsService depends on CommandsService");
					initCommandBars();
				}
			}
		}

		#endregion

		private void initCommandBars()
		{
			// A null section, meaning Create never ran, builds nothing.
			if (_commandBarsSection != null && _commandBarsSection.commandBars != null) {
				Version dteVersion = new Version(_dte.Version);
				foreach (CommandBarsSection.CommandBar commandBarSection in _commandBarsSection.commandBars) {
					try {
						string versionRange = commandBarSection.version;
						// A malformed range makes the Version constructor throw, which the catch
						// below logs for this bar only.
						if (versionRange != null && !isTargetVersion(dteVersion, versionRange))
							continue;
						if (commandBarSection.delete)
							deleteCommandBar(commandBarSection);
						else
							AddCommandBar(commandBarSection);
					} catch (Exception e) {
						System.Diagnostics.Debug.WriteLine(e);
					}
				}
			}
		}

		/// <summary>
		/// Throws when parent is missing, but returns silently when no bar exists at that path.
		/// </summary>
		public void AddCommandBar(CommandBarsSection.CommandBar commandBarSection)
		{
			if (commandBarSection.parent == null)
				throw new ApplicationException("commandBar/@parent attribute not defined");

			ICommandBar commandBar = FindCommandBar(commandBarSection.parent, commandBarSection.offset);
			if (commandBar == null)
				return;
			addControls(commandBar, commandBarSection.controls);
		}

		/// <summary>
		/// Prints True for each line when isTargetVersion behaves as these six cases expect.
		/// </summary>
		private static void test_isTargetVersion()
		{
			bool yes = true;
			Console.WriteLine(isTargetVersion(new Version("7.1"), "7.0-7.1") == yes);
			Console.WriteLine(isTargetVersion(new Version("7.0"), "7.0-7.1") == yes);
			Console.WriteLine(!isTargetVersion(new Version("6.0"), "7.0-7.1"));
			Console.WriteLine(!isTargetVersion(new Version("8.0"), "7.0-7.1"));
			Console.WriteLine(!isTargetVersion(new Version("8.0"), "7.0"));
			Console.WriteLine(isTargetVersion(new Version("7.0"), "7.0") == yes);
		}

		/// <summary>
		/// The range is inclusive: "7.0-7.1" accepts 7.0 and 7.1 but rejects 8.0, and 7.1.3 also
		/// falls outside because it compares greater than 7.1; a single "7.0" sets min and max
		/// equal, and parts after a second dash are ignored.
		/// </summary>
		private static bool isTargetVersion(Version version, string versionRange)
		{
			string[] parts = versionRange.Split("-".ToCharArray());
			Version minVersion = new Version(parts[0]);
			Version maxVersion;
			if (parts.Length > 1)
				maxVersion = new Version(parts[1]);
			else
				maxVersion = minVersion;
			return version >= minVersion && version <= maxVersion;
		}

		/// <summary>
		/// Resolves the bar like AddCommandBar does, then calls Delete on the found bar's Parent
		/// rather than on the bar itself.
		/// </summary>
		private void deleteCommandBar(CommandBarsSection.CommandBar commandBarSection)
		{
			if (commandBarSection.parent == null)
				throw new ApplicationException("commandBar/@parent attribute not defined");

			ICommandBar commandBar = FindCommandBar(commandBarSection.parent, commandBarSection.offset);
			if (commandBar == null)
				return;
			commandBar.Parent.Delete(false);
		}

		/// <summary>
		/// Dispatches on the runtime type produced by the serializer; an unexpected type throws
		/// inside the try, so it is only logged and the remaining controls are still added.
		/// </summary>
		private void addControls(ICommandBar parent, IList controls)
		{
			foreach (object control in controls) {
				try {
					if (control is CommandBarsSection.Button) {
						CommandBarsSection.Button button = (CommandBarsSection.Button)control;
						AddButton(parent, button);
					} else if (control is CommandBarsSection.Popup) {
						CommandBarsSection.Popup popup = (CommandBarsSection.Popup)control;
						AddPopup(parent, popup);
					} else if (control is CommandBarsSection.ComboBox) {
						CommandBarsSection.ComboBox comboBox = (CommandBarsSection.ComboBox)control;
						AddComboBox(parent, comboBox);
					} else 
						throw new ApplicationException("Unknown type " + control.GetType().AssemblyQualifiedName + " in command bar section");
				} catch (Exception e) {
					System.Diagnostics.Debug.WriteLine(e);
				}
			}
		}

		public void AddButton(ICommandBar parent, CommandBarsSection.Button buttonSection)
		{
			if (buttonSection.command == null)
				throw new ApplicationException("No command specified for button " + buttonSection.caption);

			// When afterCommand is given, position becomes relative to the matching control.
			int position = FindAfterCommandOffset(_dte, parent, buttonSection.afterCommand, buttonSection.position);

			_commandsService.AddButton(parent, buttonSection.command, position, buttonSection.beginGroup);
		}

		public void AddPopup(ICommandBar parent, CommandBarsSection.Popup popupSection)
		{
			if (popupSection.caption == null)
				throw new ApplicationException("commandBar popup must have a caption");

			int position = FindAfterCommandOffset(_dte, parent, popupSection.afterCommand, popupSection.position);

			ICommandBarPopup popup = AddPopup(parent, popupSection.caption, position, popupSection.beginGroup);

			// Recursion fills the new or reused popup's own bar, so nested popups build
			// depth-first.
			addControls(popup.CommandBar, popupSection.controls);
		}
		
		public ICommandBarPopup AddPopup(ICommandBar parent, string caption, int position, bool beginGroup)
		{
			// An existing popup with the same caption is reused, so building twice does not
			// duplicate it; position and beginGroup are then left as they were.
			ICommandBarPopup popup = findPopupByCaption(parent, caption);
			if (popup != null) {
				try {
					if (popup.CommandBar != null)
						return popup;
				} catch {
					// If the Vs2003 Resources Editor popup caption has been replaced by this call
					// to PopupSection.Caption, popup.CommandBar is null. Specifically, the AddPopup
					// call to parent.Controls.Add... below returns different ref as popup at this time.
					popup.Delete(false);
				}
			}

			// Non-positive positions count back from the end: with 5 controls offsetMax is 6, so 0
			// becomes 6 (append), -1 becomes 5, 10 is clamped to 6 and -10 gives -4, clamped to 1.
			int offsetMax = parent.Controls.Count + 1;
			if (position <= 0) position = position + offsetMax;
			if (position < 1) position = 1;
			else if (position > offsetMax) position = offsetMax;

			// From DTE version 10.0 the popup is added directly as a temporary control; earlier
			// versions delegate creation to CommandsService.
			if (new Version(_dte.Version) >= new Version(10, 0)) {
				popup = (ICommandBarPopup)parent.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, position, true);
				popup.Caption = caption;
			} else
				popup = _commandsService.AddPopup(parent, caption, position);
			popup.BeginGroup = beginGroup;
			return popup;
		}

		/// <summary>
		/// Controls are 1-based, hence the +1; the first popup whose caption matches exactly, case
		/// included, wins.
		/// </summary>
		private static ICommandBarPopup findPopupByCaption(ICommandBar parent, string caption)
		{
			ICommandBarControls parentControls = parent.Controls;
			for (int pCtrlNdx = 0; pCtrlNdx < parentControls.Count; pCtrlNdx++) {
				ICommandBarControl parentCtrl = parentControls[pCtrlNdx + 1];
				if (parentCtrl is ICommandBarPopup) {
					ICommandBarPopup aPopup = (ICommandBarPopup)parentCtrl;
					if (aPopup.Caption == caption)
						return aPopup;
				}
			}
			return null;
		}

		public void AddComboBox(ICommandBar parent, CommandBarsSection.ComboBox comboBoxSection)
		{
			AddComboBox(parent, comboBoxSection.caption, comboBoxSection.width, comboBoxSection.beginGroup);
		}

		public static int FindAfterCommandOffset(EnvDTE.DTE dte, ICommandBar parent, string afterCommand, int position)
		{
			if (afterCommand != null)
				return findAfterCommandOffset(dte, parent, afterCommand, position);
			else
				return position;
		}

		/// <summary>
		/// Compares afterCommand with the two CommandInfo outputs joined by a comma; a match at
		/// index 3 with position 1 returns 4. Controls raising COMException are skipped silently,
		/// other errors are traced, and no match returns 0, which the popup path above turns into
		/// the end of the bar.
		/// </summary>
		private static int findAfterCommandOffset(EnvDTE.DTE dte, ICommandBar parent, string afterCommand, int position)
		{
			int count = parent.Controls.Count;
			for (int i = 1; i <= count; ++i) {
				try {
					ICommandBarControl ctrl = parent.Controls[i];
					string localName;
					int controlType;
					dte.Commands.CommandInfo(ctrl.WrappedObject, out localName, out controlType);
					string cmdNameId = localName + "," + controlType;
					if (afterCommand == cmdNameId)
						return i + position;
				} catch (System.Runtime.InteropServices.COMException) {
				} catch (Exception ex) {
					System.Diagnostics.Trace.WriteLine(ex);
				}
			}
			return 0;
		}
	
		public CommandBarsSection CommandBarsSection
		{
			get { return _commandBarsSection; }
		}

		/// <summary>
		/// Returns a command bar. If the qualified name is "Tools/Change", this would return the command bar
		/// with the name "Change" on the command bar with name "Tools".
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public ICommandBar FindCommandBar(string path)
		{
			return FindCommandBar(path, 0);
		}

		/// <summary>
		/// The first segment is looked up among the DTE's top-level bars, and only that lookup is
		/// shifted by offset; each later segment is found through popups of the bar so far, e.g.
		/// "Tools/Change".
		/// </summary>
		public ICommandBar FindCommandBar(string path, int offset)
		{
			ICommandBars dteBars = CommandBarsFactory.Wrap(_dte);
			string[] parts = path.Split('/');
			ICommandBar commandBar = null;
			foreach (string part in parts) {
				// On DTE versions below 8 this segment is skipped, so the following segment
				// becomes the top-level lookup; the version string is parsed with invariant
				// culture, e.g. "7.1" gives 7.1.
				if (part == "Project and Solution Context Menus" && double.Parse(_dte.Version, System.Globalization.NumberFormatInfo.InvariantInfo) < 8) {
					continue;
				}
				if (commandBar == null) {
					try {
						commandBar = dteBars[part];
					} catch (ArgumentException) {
						System.Diagnostics.Trace.WriteLine("Couldn't find command bar at '" + path + "'");
						return null;
					}
					if (commandBar != null && offset != 0) {
						int index = commandBar.Index + offset;
						commandBar = dteBars[index];
					}
				}
				else
					commandBar = findCommandBar(commandBar, part);		

			}
			return commandBar;
		}

		/// <summary>
		/// Matches the child bar's Name, not the popup caption; popups whose CommandBar property
		/// throws COMException are skipped, and null is returned with a trace message when none
		/// match.
		/// </summary>
		private static ICommandBar findCommandBar (ICommandBar commandBar, string name)
		{
			ICommandBarControls controls = commandBar.Controls;
			for (int i = 0; i < controls.Count; i++) {
				ICommandBarControl control = controls[i + 1];
				ICommandBarPopup controlAsPopup = control as ICommandBarPopup;
				if (controlAsPopup == null)
					continue;
				ICommandBar ctrlCommandBar;
				try {
					ctrlCommandBar = controlAsPopup.CommandBar;
				} catch (System.Runtime.InteropServices.COMException) {
					continue;
				}

				if (ctrlCommandBar.Name == name)
					return ctrlCommandBar;
			}
			System.Diagnostics.Trace.WriteLine("Couldn't find CommandBarPopup with Name '" + name + "' on command bar '" + commandBar.Name + "'");
			return null;
		}

		/// <summary>
		/// Appends at the end because position is left missing, and tags the popup with the
		/// add-in's ProgID.
		/// </summary>
		public ICommandBarPopup AddPopup(ICommandBar parent, string caption, bool beginGroup)
		{
			ICommandBarPopup popup = (ICommandBarPopup)parent.Controls.Add(MsoControlType.msoControlPopup,
				System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
			popup.Tag = _addIn.ProgID;
			popup.Caption = caption;
			popup.BeginGroup = beginGroup;
			return popup;
		}
		
		/// <summary>
		/// The picture is set only when both an image and an IconsService are available, and the
		/// click handler is registered only when one is given.
		/// </summary>
		public ICommandBarButton AddButton(ICommandBar parent, string caption, System.Drawing.Image image, bool beginGroup, EventHandler clickHandler)
		{
			if (parent == null)
				throw new ApplicationException("Button '" + caption + "' parent mustn't be null");

			ICommandBarButton button = (ICommandBarButton)parent.Controls.Add(MsoControlType.msoControlButton,
				System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
			button.Tag = _addIn.ProgID;
			button.Caption = caption;
			button.BeginGroup = beginGroup;
			if (image != null && _iconsService != null)
				_iconsService.SetButtonPicture(button, image);
			if (clickHandler != null)
				button.RegisterClickEventHandler(clickHandler);
			return button;
		}

		/// <summary>
		/// Appends at the end like the other creators here, applying the given width without
		/// checks.
		/// </summary>
		public ICommandBarComboBox AddComboBox(ICommandBar parent, string caption, int width, bool beginGroup)
		{
			ICommandBarComboBox comboBox = (ICommandBarComboBox)parent.Controls.Add(MsoControlType.msoControlComboBox,
				System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
			comboBox.Tag = _addIn.ProgID;
			comboBox.Caption = caption;
			comboBox.Width = width;
			comboBox.BeginGroup = beginGroup;
			return comboBox;
		}
	} //class CommandBarsService
} //namespace TortaTec.ManagedAddIns.Services
