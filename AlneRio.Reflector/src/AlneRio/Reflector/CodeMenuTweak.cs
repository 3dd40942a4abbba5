/*
 * Visual Studio add-in that publishes the IDE main window handle in an environment variable when
 * it connects. Each time the set of add-ins changes, it moves the Reflector jump-to-definition
 * button in the code window context menu so it sits right after the built-in Go To Definition
 * entry. The menu is only touched once the Reflector command is found under one of several
 * version-suffixed names. Menu controls are matched by mapping each one back to its command
 * through Utilities.FindCommand. OnAddInsUpdate relies on the DTE stored by OnConnection, and
 * failures are written to Trace instead of being thrown.
 */
using Extensibility;
using System;
using System.Diagnostics;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;

namespace AlneRio.Reflector {
	public class CodeMenuTweak : IDTExtensibility2 {
	
		/// <summary>
		/// Full Reflector command names are built as this prefix, an optional version postfix, a
		/// dot and ReflectorCommandName.
		/// </summary>
		public const string ReflectorAddInName = "RedGate.Reflector.Addin.Connect";
		public const string ReflectorCommandName = "Reflector_JumpToDefinition";
		public const string VisualStudioCommandName = "Edit.GoToDefinition";

		private DTE dte;

		#region IDTExtensibility2 Members

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom) {
			try {
				dte = (DTE) application;
				// Kept as a process environment variable, so code in this process that reads that
				// name, and child processes started later, can find the main window.
				Environment.SetEnvironmentVariable(ReflectorShared.WINDOW_HANDLE_VARIABLE_NAME,
									   dte.MainWindow.HWnd.ToString());
			} catch (Exception ex) {
				Trace.WriteLine(ex);
			}
		}

		public void OnAddInsUpdate(ref Array custom) {
			try {
				if (findReflectorCommand(dte) != null) {
					moveReflectorButton(dte);
				}
			} catch (Exception ex) {
				Trace.WriteLine(ex);
			}
		}

		public void OnStartupComplete(ref Array custom) {
		}

		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom) {
		}

		public void OnBeginShutdown(ref Array custom) {
		}

		#endregion

		private static Command findReflectorCommand(DTE dte) {
			Command command;
			// Find Reflector command
			int version = new Version(dte.Version).Major;
			// Tries the IDE major version down to 8, e.g. Version "10.0" tries postfixes 10, 9 and
			// 8, then no postfix; the first command found wins.
			for (int i = version; i >= 8; --i) {
				command = findReflectorCommand(dte, i.ToString());
				if (command != null) {
					return command;
				}
			}
			command = findReflectorCommand(dte, "");
			if (command != null) {
				return command;
			}
			return null;
		}

		private static Command findReflectorCommand(DTE dte, string postfix) {
			string fullname = ReflectorAddInName + postfix + "." + ReflectorCommandName;
			try {
				return dte.Commands.Item(fullname, -1);
			} catch (ArgumentException) {
				// An ArgumentException from the lookup counts as not found.
				return null;
			}
		}

		private static void moveReflectorButton(DTE dte) {
			CommandBars commandBars = (CommandBars) dte.CommandBars;
			CommandBar commandBar = commandBars["Code Window"];
			Commands commands = dte.Commands;

			// Find Reflector.JumpToDefinition
			CommandBarControl control = findControlByCommand(commands, commandBar,
															 ReflectorCommandName, true);
			if (control == null) {
				Trace.WriteLine("Couldn't find: " + ReflectorCommandName);
				return;
			}

			// Find Edit.GoToDefinition
			CommandBarControl reference = findControlByCommand(commands, commandBar,
															   VisualStudioCommandName, false);
			if (reference == null) {
				Trace.WriteLine("Couldn't find: " + VisualStudioCommandName);
				return;
			}

			// Move Reflector.JumpToDefinition after Edit.GoToDefinition
			int position = reference.Index + 1;
			move(dte, control, commandBar, position);
		}

		private static void move(DTE dte, CommandBarControl control, CommandBar commandBar, int position) {
			if (control.Index == position) {
				return;
			}
			// From version 10.0 on, a control lying before the target goes one slot lower, e.g.
			// control at 3 and reference at 5 give position 6, which becomes 5.
			if (new Version(dte.Version) >= new Version(10, 0)) {
				if (control.Index < position) {
					position--;
				}
			}
			control.Move(commandBar, position);
		}

		private static CommandBarControl findControlByCommand(Commands commands, CommandBar commandBar,
															  string commandName, bool isShortName) {
			foreach (CommandBarControl control in commandBar.Controls) {
				try {
					Command command = Utilities.FindCommand(commands, control);
					if (command == null) {
						continue;
					}
					// The Reflector control is matched on the text after the last dot, so any
					// add-in prefix matches; the built-in command is matched on its full name.
					string name = isShortName ? findCommandShortName(command) : command.Name;
					if (name == null) {
						continue;
					}
					if (name == commandName) {
						return control;
					}
				} catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}
			return null;
		}

		private static string findCommandShortName(Command command) {
			string name = command.Name;
			if (name == null) {
				return null;
			}
			// A name without a dot yields null, so such a command never matches a short name; e.g.
			// Edit.GoToDefinition gives GoToDefinition.
			int index = name.LastIndexOf('.');
			if (index == -1) {
				return null;
			}
			return name.Substring(index + 1);
		}

		public class Utilities {

			public static Command FindCommand(Commands commands, CommandBarControl control) {
				string guid;
				int id;
				commands.CommandInfo(control, out guid, out id);
				// A null guid means the control is bound to no command.
				if (guid == null) return null;
				return commands.Item(guid, id);
			}
		}
	}
}
