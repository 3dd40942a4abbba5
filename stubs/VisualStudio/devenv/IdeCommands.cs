// Stand-in for Visual Studio's IDE (devenv.exe): named commands, with QueryStatus/Exec as a menu click runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;

namespace DevEnv
{
	public class IdeCommands : Commands
	{
		/// <summary>Visual Studio puts every add-in command in this command group.</summary>
		public const string AddInCommandGuid = "{1E58696E-C90F-11D2-AAB2-00C04F688DDE}";

		private readonly Ide ide;
		private readonly List<IdeCommand> commands = new List<IdeCommand>();
		private int nextId = 1;
		/// <summary>Visual Studio's own commands that add-ins use (not listed among the add-ins' commands).</summary>
		private readonly List<IdeCommand> builtIns = new List<IdeCommand>();

		public IdeCommands(Ide ide)
		{
			this.ide = ide;
			builtIns.Add(new IdeCommand(this, null, "Build.BuildSelection", "Build", "Builds the selection", IdeBuilder.VSStd97CmdID, IdeBuilder.cmdidBuildCtx) { BuiltIn = () => ide.Builder.BuildSelection() });
			builtIns.Add(new IdeCommand(this, null, "Edit.GoToDefinition", "Go To Definition", "Goes to the definition", IdeBuilder.VSStd97CmdID, cmdidGotoDefn) { BuiltIn = () => ide.Output.WriteLine("The stand-in IDE doesn't go to definitions") });
		}

		/// <summary>Edit.GoToDefinition's ID in the VSStd97 command group.</summary>
		public const int cmdidGotoDefn = 935;

		public IEnumerator GetEnumerator()
		{
			return new List<IdeCommand>(commands).GetEnumerator();
		}

		public IdeCommand Find(string name)
		{
			foreach (IdeCommand command in commands)
				if (string.Equals(command.Name, name, StringComparison.OrdinalIgnoreCase)) return command;
			return null;
		}

		public Command Item(object index, int ID)
		{
			foreach (IdeCommand command in builtIns.Concat(commands))
			{
				if (ID == -1 && index is string && string.Equals(command.Name, (string) index, StringComparison.OrdinalIgnoreCase)) return command;
				if (ID != -1 && index is string && string.Equals(command.Guid, (string) index, StringComparison.OrdinalIgnoreCase) && command.ID == ID) return command;
				if (ID == -1 && index is int && commands.IndexOf(command) + 1 == (int) index) return command;
			}
			throw new ArgumentException("No command " + index + (ID == -1 ? "" : ":" + ID));
		}

		public void CommandInfo(object CommandBarControl, out string Guid, out int ID)
		{
			IdeCommandBarButton button = CommandBarControl as IdeCommandBarButton;
			IdeCommand command = button == null ? null : button.Command;
			Guid = command == null ? null : command.Guid; // none for a control that runs no command
			ID = command == null ? 0 : command.ID;
		}

		public Command AddNamedCommand(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, int Bitmap, ref object[] ContextUIGUIDs, int vsCommandDisabledFlagsValue)
		{
			string fullName = AddInInstance.ProgID + "." + Name;
			if (Find(fullName) != null) throw new ArgumentException("Command " + fullName + " already exists");
			// The bitmap, the MSOButton flag, the context GUIDs and the disabled flags are ignored
			// here, while Visual Studio uses them for the button's image and the command's initial
			// state.
			IdeCommand command = new IdeCommand(this, (IdeAddIn) AddInInstance, fullName, ButtonText, Tooltip, AddInCommandGuid, nextId++);
			commands.Add(command);
			return command;
		}

		public object AddCommandBar(string Name, vsCommandBarType Type, object CommandBarParent, int Position)
		{
			IdeCommandBarPopup popup = (IdeCommandBarPopup) ((IdeCommandBar) CommandBarParent).IdeControls.Add(Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlPopup, null, null, Position, false);
			popup.Caption = Name;
			return popup.CommandBar;
		}

		public void Raise(string Guid, int ID, ref object CustomIn, ref object CustomOut)
		{
			Run((IdeCommand) Item(Guid, ID), CustomIn);
		}

		internal void Remove(IdeCommand command)
		{
			commands.Remove(command);
		}

		/// <summary>Runs a command by its full name; an unknown name is reported.</summary>
		public void Execute(string name, object argument)
		{
			if (string.Equals(name, "File.SaveAll", StringComparison.OrdinalIgnoreCase)) return; // the stand-in's documents are their files: always saved
			IdeCommand command = Find(name);
			if (command == null)
			{
				// An unknown command is written to the output here, and so is an unavailable one
				// below, while Visual Studio's ExecuteCommand throws.
				ide.Output.WriteLine("Unknown command '" + name + "'");
				return;
			}
			Run(command, argument);
		}

		/// <summary>As a menu click: BeforeExecute events, then the add-in's QueryStatus, then its Exec.</summary>
		public void Run(IdeCommand command, object argument)
		{
			bool cancel = ide.IdeEvents.RaiseBeforeExecute(command.Guid, command.ID, argument, null);
			if (cancel) return;
			if (command.BuiltIn != null)
			{
				command.BuiltIn();
				return;
			}
			if (!command.IsAvailable)
			{
				ide.Output.WriteLine("Command '" + command.Name + "' is not available");
				return;
			}
			object variantIn = argument;
			object variantOut = null;
			bool handled = false;
			try
			{
				((IDTCommandTarget) command.AddIn.Object).Exec(command.Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
			}
			catch (Exception e)
			{
				ide.Output.WriteLine("Command '" + command.Name + "' failed: " + e.Message);
			}
		}
	}

	public class IdeCommand : Command
	{
		private readonly IdeCommands collection;
		private readonly IdeAddIn addIn;
		private readonly string name;
		private readonly string buttonText;
		private readonly string tooltip;
		private readonly string guid;
		private readonly int id;

		public IdeCommand(IdeCommands collection, IdeAddIn addIn, string name, string buttonText, string tooltip, string guid, int id)
		{
			this.collection = collection;
			this.addIn = addIn;
			this.name = name;
			this.buttonText = buttonText;
			this.tooltip = tooltip;
			this.guid = guid;
			this.id = id;
			Bindings = new object[0];
		}

		public string Name { get { return name; } }
		public string ButtonText { get { return buttonText; } }
		public string Tooltip { get { return tooltip; } }
		public string Guid { get { return guid; } }
		public int ID { get { return id; } }
		public IdeAddIn AddIn { get { return addIn; } }
		public Commands Collection { get { return collection; } }
		public object Bindings { get; set; }
		/// <summary>What a command of the IDE itself (not of an add-in) does.</summary>
		public Action BuiltIn { get; set; }

		public void Delete()
		{
			collection.Remove(this);
		}

		public object AddControl(object Owner, int Position)
		{
			IdeCommandBarButton button = (IdeCommandBarButton) ((IdeCommandBar) Owner).IdeControls.Add(Microsoft.VisualStudio.CommandBars.MsoControlType.msoControlButton, id, null, Position, false);
			button.Command = this;
			button.Caption = buttonText;
			return button;
		}

		/// <summary>Asks the add-in, as Visual Studio does before it shows or runs the command.</summary>
		public vsCommandStatus QueryStatus()
		{
			vsCommandStatus status = 0;
			object commandText = null;
			IDTCommandTarget target = addIn == null ? null : addIn.Object as IDTCommandTarget;
			if (target != null) target.QueryStatus(name, (vsCommandStatusTextWanted) 0, ref status, ref commandText);
			return status;
		}

		public bool IsAvailable
		{
			get { return BuiltIn != null || (QueryStatus() & vsCommandStatus.vsCommandStatusEnabled) != 0; }
		}
	}
}
