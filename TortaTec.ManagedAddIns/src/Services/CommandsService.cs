/*
 * Reads a 'commands' configuration section into a CommandsSection, and once sited deletes or adds
 * each listed command, keeping added ones as CommandComponents in a private container keyed by
 * entry name. The host ManagedAddIn's Exec and QueryStatus events are routed by the text after the
 * last dot of the full command name to the matching component's command target. Create must run
 * before Site is set, because the Site setter builds commands from the section that Create read.
 * AddButton and AddPopup place commands and popups on command bars through reflection and take
 * icons from the IconsService.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Extensibility;
using EnvDTE;
using TortaTec.ManagedAddIns.CommandBars;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace TortaTec.ManagedAddIns.Services {
	public partial class CommandsService : Component, IConfigurationSectionHandler {
		/// <summary>
		/// Filled by Create and read once by the Site setter; if Create never ran it stays null and
		/// initNamedCommands adds nothing.
		/// </summary>
		private CommandsSection _section;
		/// <summary>
		/// Holds one CommandComponent per added entry, named by the entry's name, which is the
		/// local name the indexer looks up.
		/// </summary>
		private CommandsContainer _commandsContainer;
		private IconsService _iconsService;
		private DTE _dte;
		private AddIn _addIn;
		private ManagedAddIn _managedAddIn;
		/// <summary>
		/// Current_Exec dispatches only when this is true, while Current_QueryStatus dispatches
		/// regardless.
		/// </summary>
		private bool _isDevenv;
		/// <summary>
		/// Shared with every CommandComponent; keeps bindings of deleted commands keyed by full
		/// command name.
		/// </summary>
		private BindingsStore _bindingStore;

		#region IConfigurationSectionHandler Members
		/// <summary>
		/// Deserializes the child 'commands' element into _section and returns this service itself
		/// as the section object; a section without that element throws.
		/// </summary>
		public object Create(
			object parent,
			object configContext,
			System.Xml.XmlNode section) {
			XmlSerializer ser = new XmlSerializer(typeof(CommandsSection));
			XmlElement el = (XmlElement) section.SelectSingleNode("commands");
			if (el==null) throw new ApplicationException("No 'commands' element defined for CommandsService");
			XmlReader reader = new XmlNodeReader(el);
			_section = (CommandsSection) ser.Deserialize(reader);
			return this;
		}
		#endregion
		
		public override ISite Site {
			get {
				return base.Site;
			}
			// A non-null site pulls IconsService, DTE, AddIn and ManagedAddIn from the site's
			// services and hooks the host events before commands are built.
			set {
				base.Site = value;
				if (value != null) {
					_commandsContainer = new CommandsContainer(this);

					_iconsService = (IconsService) GetService(typeof(IconsService));

					_dte = (DTE) GetService(typeof(DTE));
					_addIn = (AddIn) GetService(typeof(AddIn));

					_isDevenv = isDevenv(_dte);
					_managedAddIn = (ManagedAddIn) GetService(typeof(ManagedAddIn));
					_managedAddIn.Exec += new ManagedAddIn.ExecEventHandler(Current_Exec);
					_managedAddIn.QueryStatus += new ManagedAddIn.QueryStatusEventHandler(Current_QueryStatus);
					_bindingStore = new BindingsStore();

					// Runs last because the delete and add paths use _dte, _addIn, _bindingStore
					// and _commandsContainer set above.
					initNamedCommands(_section);
				}
			}
		}

		/// <summary>
		/// Takes the host file name without extension and compares it lower-cased, so a path ending
		/// in 'DevEnv.exe' gives true.
		/// </summary>
		private static bool isDevenv(DTE dte) {
			return Path.GetFileNameWithoutExtension(dte.FileName).ToLower() == "devenv";
		}
		
		protected override void Dispose(bool disposing) {
			// Disposing the container disposes each CommandComponent added to it.
			if (disposing) _commandsContainer.Dispose();
		}

		private void Current_Exec(
			string CmdName,
			vsCommandExecOption ExecuteOption,
			ref object VariantIn,
			ref object VariantOut,
			ref bool handled) {
			if (_isDevenv) {
				string localName = toLocalName(CmdName);
				CommandComponent commandComponent = this[localName];
				// With no component of that name, handled is left as the host passed it.
				if (commandComponent != null) {
					commandComponent.CommandTarget.Exec(CmdName, ExecuteOption, ref VariantIn, ref VariantOut, ref handled);
				}
			}
		}
		
		private void Current_QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText) {
			string localName = toLocalName(CmdName);
			CommandComponent commandComponent = this[localName];
			// An unknown command leaves StatusOption and CommandText unchanged.
			if (commandComponent != null) {
				commandComponent.CommandTarget.QueryStatus(CmdName, NeededText, ref StatusOption, ref CommandText);
			}
		}

		/// <summary>
		/// Returns the text after the last dot, e.g. 'A.B.Connect.Run' gives 'Run'; a name with no
		/// dot throws.
		/// </summary>
		private string toLocalName(string fullName) {
			int dotIndex = fullName.LastIndexOf('.');
			if (dotIndex == -1) throw new ApplicationException("Expected '.' in full command name");
			return fullName.Substring(dotIndex + 1);
		}
		
		private void initNamedCommands(CommandsSection section) {
			// In UI-setup connect mode every command under the add-in's ProgID is deleted first,
			// before the entries are processed.
			if (_managedAddIn.ConnectMode == ext_ConnectMode.ext_cm_UISetup) deleteCommands(_dte, _addIn);

			if (section != null && section.commands != null) {
				foreach (CommandsSection.Command commandSection in section.commands) {
					// Each entry has its own try block, so a failing entry is traced and the rest
					// still run.
					try {
						if (commandSection.delete)
							#region delete command
							deleteNamedCommand(commandSection);
							#endregion
						else
							#region add command
							AddNamedCommand(commandSection);
							#endregion
					} catch (Exception e) {
						Trace.WriteLine(e, "initing command");
					}
				}
			}
		}

		//Deletes all commands matching command set formed by "AddinID" (addIn.ProgID);
		private void deleteCommands(DTE dte, AddIn addIn) {
			string progId = addIn.ProgID;

			Trace.WriteLine("Cleaning up commands for add-in " + progId);

			DateTime start = DateTime.Now;

			foreach (EnvDTE.Command command in dte.Commands) {
				string name = command.Name;
				if (name == null)
					continue;
				try {
					//Would be more elegant if commands had a 'cookie' property or similar, but
					//this works.
					if (name.StartsWith(progId + ".")) {
						// Bindings are stored under the command's name before it is deleted.
						_bindingStore.BackupBindings(command);
						command.Delete();
					}
				} catch (Exception e) {
					Trace.WriteLine(e);
				}
			}

			TimeSpan duration = DateTime.Now - start;

			Trace.WriteLine("Cleaning took " + duration.TotalSeconds + " seconds");

		}
		
		private void deleteNamedCommand(CommandsSection.Command commandSection) {
			string fullName;
			
			string commandLocalName = commandSection.name;
			// A name without a dot is qualified with the ProgID, e.g. 'Run' becomes ProgID +
			// '.Run'; a dotted name is used as given.
			if (commandLocalName.IndexOf('.') == -1) fullName = _addIn.ProgID + "." + commandLocalName; else fullName = commandLocalName;
			EnvDTE.Command command;
			try {
				command = _dte.Commands.Item(fullName, -1);
				_bindingStore.BackupBindings(command);
			} catch (ArgumentException) {
				return;
			}
			

			command.Delete();
		}

		public void AddNamedCommand(CommandsSection.Command commandSection) {
			CommandComponent component = new CommandComponent(_dte, _addIn, _isDevenv, _bindingStore, commandSection);
			// Adding sites the component in CommandsContainer; a second entry with the same name
			// makes Container.Add throw, which initNamedCommands traces.
			_commandsContainer.Add(component, commandSection.name);
		}
		
		private CommandComponent this[string localName] {
			get {
				// Returns null when no component has that name.
				return (CommandComponent) _commandsContainer.Components[localName];
			}
		}
	
		public ICommandBarButton AddButton(
			ICommandBar parent,
			string commandName,
			int position,
			bool beginGroup) {

			// Throws for an unknown name, but returns null when the command's target reports
			// itself unavailable.
			CommandComponent commandComponent = this[commandName];

			if (commandComponent == null) 
				throw new ApplicationException(
					"Couldn't find command " + commandName);

			if (commandComponent.Available == false) return null;

			// An existing button for the same command on this parent is reused instead of adding
			// another.
			ICommandBarButton button = findButtonByCommand(parent, commandComponent.Command);
			if (button == null) {
				// Positions are 1-based and Count + 1 means append. Zero or negative values count
				// back from that end: with 3 controls the end is 4, so 0 becomes 4 and -1 becomes
				// 3; results are then clamped to 1..4, so -5 becomes 1 and 10 becomes 4.
				int numParentChildren = parent.Controls.Count + 1;

				if (position <= 0) position += numParentChildren;

				if (position < 1) position = 1; 
				else if (position > numParentChildren) position = numParentChildren;
				
				object control = addControl(
					commandComponent.Command,
					parent.WrappedObject, 
					position);

				button = (ICommandBarButton) CommandBarControlFactory.Wrap(control);

				button.Tag = _addIn.ProgID;
				button.BeginGroup = beginGroup;

				if (commandComponent.IconName != null) {
					_iconsService.SetButtonPicture(button, commandComponent.IconName);
				}
			} else {
				//Looks like we need to set the picture on Visual Studio 2010 regardless
				//of whether the command exists: it gets wiped out
				if (_dte.Version == "10.0")
					if (commandComponent.IconName != null) {
						_iconsService.SetButtonPicture(button, commandComponent.IconName);
					}
			}

			return button;
		}
		
		private static object addControl(Command command, object parent, int position) {
			Type commandType = typeof(EnvDTE.Command);

			MethodInfo mi = commandType.GetMethod("AddControl");
			if (mi == null) throw new ApplicationException("Couldn't find 'AddControl' in type '" + commandType.AssemblyQualifiedName + "'");
			
			// Invokes Command.AddControl by reflection with the raw command-bar object and
			// position, returning the new control untyped for wrapping.
			return mi.Invoke(command, new object[] {parent, position});
		}
		
		/// <summary>
		/// Returns the first button on parent whose command Guid and ID, as reported by
		/// Commands.CommandInfo, equal those of command, or null.
		/// </summary>
		private static ICommandBarButton findButtonByCommand(ICommandBar parent, Command command) {
			string guid = command.Guid;
			int id = command.ID;

			Commands commands = command.Collection;

			ICommandBarControls parentChildren = parent.Controls;

			for(int ind = 0; ind < parentChildren.Count; ind++) {
				// The controls collection is indexed from 1, hence ind + 1.
				ICommandBarControl currCtrl = parentChildren[ind + 1];

				if (currCtrl is ICommandBarButton) {
					ICommandBarButton currButton = (ICommandBarButton) currCtrl;

					try {
						string controlGuid;
						int controlId;

						commands.CommandInfo(currButton.WrappedObject, out controlGuid, out controlId);

						if (controlGuid == guid && controlId == id)
							return currButton;
					} catch (Exception) {
						//fail through to next command
					}
				}
			}//End for each control
			return null;
		}

		public ICommandBarPopup AddPopup(ICommandBar parent, string caption,
			int position) {

			vsCommandBarType commandBarType = vsCommandBarType.vsCommandBarTypeMenu;
				
			// Creates a menu-type command bar under parent; the popup control that holds it is its
			// Parent, which is what is returned.
			ICommandBar bar = addCommandBar(
				_dte.Commands, caption, commandBarType, parent, position);
		
			return (ICommandBarPopup) bar.Parent;
		}
				
		private static ICommandBar addCommandBar(
			Commands commands, string caption,
			vsCommandBarType commandBarType, 
			ICommandBar parent, int position) {

			Type commandType = typeof(EnvDTE.Commands);
			MethodInfo mi = commandType.GetMethod("AddCommandBar");
			if (mi == null) throw new ApplicationException("Couldn't find 'AddCommandBar' in type '" + commandType.AssemblyQualifiedName + "'");
			
			// Invokes Commands.AddCommandBar by reflection with the raw parent object and wraps
			// the returned bar.
			object obj = mi.Invoke(commands, new object[] {caption, commandBarType, parent.WrappedObject, position});
			return CommandBarFactory.Wrap(obj);
		}

		public CommandsSection CommandsSection {
			get {return _section;}
		}
		
		private class CommandsContainer : Container {
			private CommandsService _commandsService;
			public CommandsContainer(CommandsService commandsService) {
				_commandsService = commandsService;
			}
			
			/// <summary>
			/// Services are asked of the CommandsService first, which asks its own site, and come
			/// from the container only when that gives null.
			/// </summary>
			protected override object GetService(Type service) {
				object result = _commandsService.GetService(service);
				if (result != null) return result;
				return base.GetService (service);
			}
		}

		private class BindingsStore {
			/// <summary>
			/// A later backup under the same name replaces the earlier one; failures are traced,
			/// not thrown.
			/// </summary>
			public void BackupBindings(Command command) {
				try {
					object[] bindings = command.Bindings as object[];
					//Looks like you might have to cast at the array level rather than the string[]
					//as seen in Application End.  Odd..
					//Update: Indeed it is barfing here unless we cast bindings as object[].
					if (bindings == null) return;
					// Empty binding arrays are not stored, so an earlier non-empty backup under
					// that name is kept.
					if (bindings.Length == 0) return;
					bindingsStore[command.Name] = bindings;
				} catch (Exception e) {
					Trace.WriteLine(e);
				}
			}

			public void RestoreBindings(Command command) {
				try {
					object[] bindings = (object[]) bindingsStore[command.Name];
					if (bindings == null) return;
					// bindings[0] exists because only non-empty arrays are stored.
					Trace.WriteLine("Restoring " + command.Name + " with " + bindings[0]);
					command.Bindings = bindings;
				} catch (Exception e) {
					Trace.WriteLine(e);
				}
			}

			private IDictionary bindingsStore = new Hashtable();
		}
		
		private partial class CommandComponent : System.ComponentModel.Component {
			private IDTCommandTarget _commandTarget;
			private Command _command;
			private string _iconName;
			private CommandEvents _events;
			private CommandTargetContainer _commandTargetContainer;
			private DTE _dte;
			private AddIn _addIn;
			private string _fullName;
			private bool _isDevenv;


			public bool Available {
				get {
					// A target that does not implement IDynamicCommand is always available.
					IDynamicCommand dynamicCommand = _commandTarget as IDynamicCommand;
					if (dynamicCommand == null) return true;
					return dynamicCommand.Available;
				}
			}
			
			private void beforeExecute(string guid, int id, object inob, object outob, ref bool handled) {
				try {
					object localInob = inob;
					object localOutob = outob;
					// inob and outob are copied to locals, so changes the target makes to them do
					// not reach the caller; handled is passed through.
					_commandTarget.Exec(_fullName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref localInob, ref localOutob, ref handled);
				} catch (Exception e) {
					// Exceptions are traced and then rethrown.
					Trace.WriteLine(e);
					throw;
				}
			}
	
			public override ISite Site {
				get {
					return base.Site;
				}
				set {
					base.Site = value;
					// Adding the target to its own container sites it, so a component target
					// resolves services through this CommandComponent.
					if (value != null) {
						_commandTargetContainer = new CommandTargetContainer(this);
						if (_commandTarget is IComponent) {
							IComponent targetComponent = (IComponent) _commandTarget;
							_commandTargetContainer.Add(targetComponent);
						}
					}
				}
			}

			private static XmlNode toXmlNode(object ob) {
				// Serializes ob for its runtime type, reloads the text into a new XmlDocument and
				// returns its root element.
				XmlSerializer ser = new XmlSerializer(ob.GetType());
				StringWriter writer = new StringWriter();
				ser.Serialize(writer, ob);
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(writer.ToString());
				return doc.DocumentElement;
			}

			public IDTCommandTarget CommandTarget {
				get {return _commandTarget;}
			}

			public Command Command {
				get {return _command;}
			}

			public string IconName {
				get {return _iconName;}
			}
		
			private class CommandTargetContainer : Container {
				private CommandComponent _commandComponent;
				public CommandTargetContainer(CommandComponent commandComponent) {
					_commandComponent = commandComponent;
				}
			
				protected override object GetService(Type service) {
					// Same chain as CommandsContainer: services come from the CommandComponent
					// first.
					object result = _commandComponent.GetService(service);
					if (result != null) return result;
					return base.GetService (service);
				}

			}
		}//End CommandComponent

		private class SectionCommandTarget : IDTCommandTarget {
			private CommandsSection.Command _commandSection;
			private object _target;
			public SectionCommandTarget(CommandsSection.Command commandSection) {
				_commandSection = commandSection;
				// The type is loaded by name, throwing if it cannot be found, and created with its
				// parameterless constructor; with no type, _target stays null and Exec and
				// QueryStatus do nothing.
				if (_commandSection.type != null) {
					Type type = Type.GetType(_commandSection.type, true);
					_target = Activator.CreateInstance(type);
				}
			}
	
			public void Exec(string CmdName,
				vsCommandExecOption ExecuteOption,
				ref object VariantIn,
				ref object VariantOut,
				ref bool handled) {

				try {
					if (_target != null) {
						if (_commandSection.method != null) {
							Type type = _target.GetType();
							// The method is found by name among public methods; an overloaded name
							// throws AmbiguousMatchException, caught below.
							MethodInfo meth = type.GetMethod(_commandSection.method);
							if (meth == null) throw new ApplicationException("Couldn't find method " + _commandSection.method + " in type " + type.FullName);
							
							object[] methodParams;

							// A null VariantIn gives no arguments, an array is spread one argument
							// per element, e.g. { 1, "a" } gives two, and any other value is one
							// argument.
							if (VariantIn == null) methodParams = new object[] {};
							else if (VariantIn is Array) {
								Array variantArray = (Array) VariantIn;
								System.Collections.ArrayList variantList = new System.Collections.ArrayList(variantArray);
								methodParams = (object[]) variantList.ToArray(typeof(object));
							} else methodParams = new object[] {VariantIn};
								
							VariantOut = meth.Invoke(_target, methodParams);
							// Set only after a successful invoke, with the method's return value
							// in VariantOut.
							handled = true;
						} else Trace.WriteLine("Which method?");
					}
				} catch (Exception e) {
					// Any failure is written to Debug and swallowed, leaving handled as passed in.
					Debug.WriteLine(e);
				}
			}

			public void QueryStatus(string CmdName,
				vsCommandStatusTextWanted NeededText,
				ref vsCommandStatus StatusOption,
				ref object CommandText) {
					// Reports supported and enabled only when a target exists and the named method
					// is found; otherwise StatusOption is left as passed in.
					if (_target != null && _commandSection.method != null) {
					Type type = _target.GetType();
					MethodInfo meth = type.GetMethod(_commandSection.method);
					if (meth != null) StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
				}
			}
		}//End SectionCommandTarget
		
	}
}
