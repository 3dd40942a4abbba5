// Stand-in for Visual Studio's IDE (devenv.exe): loads the add-ins and runs the typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using EnvDTE;
using Extensibility;

namespace DevEnv
{
	public class Shell
	{
		private readonly Ide ide;
		private readonly string setupStateFile;

		/// <param name="setupStateFile">Remembers the add-ins already set up (ext_cm_UISetup is for the first start only).</param>
		public Shell(Ide ide, string setupStateFile)
		{
			this.ide = ide;
			this.setupStateFile = setupStateFile;
		}

		public Ide Ide { get { return ide; } }

		public static string DefaultSetupStateFile
		{
			get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "devenv"), "AddInsSetUp.txt"); }
		}

		/// <summary>Loads each add-in, calls OnConnection for all and then OnStartupComplete; a failing add-in is reported.</summary>
		public void LoadAddIns(IEnumerable<string> addInFiles)
		{
			List<string> setUp = new List<string>(File.Exists(setupStateFile) ? File.ReadAllLines(setupStateFile) : new string[0]);
			List<IdeAddIn> connected = new List<IdeAddIn>();
			foreach (string file in addInFiles)
			{
				try
				{
					IdeAddIn addIn = IdeAddIn.Load(file);
					string key = addIn.ProgID + "|" + addIn.AssemblyPath;
					ext_ConnectMode mode = setUp.Contains(key) ? ext_ConnectMode.ext_cm_Startup : ext_ConnectMode.ext_cm_UISetup;
					ide.Output.WriteLine("Loading add-in " + addIn.ProgID + " from " + addIn.AssemblyPath + " (" + mode + ")");
					ide.AddIns.Add(addIn);
					addIn.Connect(ide, mode);
					connected.Add(addIn);
					if (!setUp.Contains(key))
					{
						setUp.Add(key);
						Directory.CreateDirectory(Path.GetDirectoryName(setupStateFile));
						File.WriteAllLines(setupStateFile, setUp.ToArray());
					}
				}
				catch (Exception e)
				{
					ide.Output.WriteLine("Add-in " + file + " failed to load: " + e);
				}
			}
			foreach (IdeAddIn addIn in connected)
			{
				try
				{
					addIn.StartupComplete();
				}
				catch (Exception e)
				{
					ide.Output.WriteLine("Add-in " + addIn.ProgID + " failed in OnStartupComplete: " + e);
				}
			}
		}

		/// <summary>Runs one typed command; returns false on quit.</summary>
		public bool Execute(string line)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#")) return true;
			string verb = line.Split(' ')[0];
			string rest = line.Substring(verb.Length).Trim();
			switch (verb)
			{
				case "quit":
				case "exit":
					Quit();
					return false;
				case "menus":
					foreach (IdeCommandBar bar in ide.IdeCommandBars.TopLevel)
						if (bar.IdeControls.Count > 0) printBar(bar, "");
					break;
				case "commands":
					foreach (IdeCommand command in ide.IdeCommands)
						ide.Output.WriteLine(command.Name + "  \"" + command.ButtonText + "\"" + (command.IsAvailable ? "" : "  (disabled)"));
					break;
				case "exec":
					if (rest.Length == 0) ide.Output.WriteLine("Usage: exec <Full.Command.Name> [argument]");
					else
					{
						string name = rest.Split(' ')[0];
						string argument = rest.Substring(name.Length).Trim();
						ide.IdeCommands.Execute(name, argument.Length == 0 ? null : argument);
					}
					break;
				case "tasks":
					IdeTaskItems items = (IdeTaskItems) ((TaskList) ide.Windows.Item(IdeWindows.TaskListKind).Object).TaskItems;
					for (int i = 1; i <= items.Count; i++)
						ide.Output.WriteLine(i + ". " + items[i].Description + (string.IsNullOrEmpty(items[i].FileName) ? "" : " (" + items[i].FileName + ")"));
					break;
				case "help":
					ide.Output.WriteLine("Commands: menus | commands | exec <Full.Command.Name> [argument] | tasks | quit");
					break;
				default:
					ide.Output.WriteLine("Unknown input '" + verb + "'; type help");
					break;
			}
			return true;
		}

		private void printBar(IdeCommandBar bar, string indent, string group = "")
		{
			ide.Output.WriteLine(indent + group + bar.Name);
			foreach (IdeCommandBarControl control in bar.IdeControls.List)
			{
				IdeCommandBarPopup popup = control as IdeCommandBarPopup;
				IdeCommandBarButton button = control as IdeCommandBarButton;
				string mark = control.BeginGroup ? "---- " : "";
				if (popup != null) printBar(popup.IdeCommandBar, indent + "  ", mark);
				else if (button != null && button.Command != null)
					ide.Output.WriteLine(indent + "  " + mark + control.Caption + "  [" + button.Command.Name + "]" + (button.Command.IsAvailable ? "" : " (disabled)"));
				else ide.Output.WriteLine(indent + "  " + mark + control.Caption);
			}
		}

		/// <summary>Shuts the add-ins down (OnBeginShutdown, OnDisconnection).</summary>
		public void Quit()
		{
			foreach (IdeAddIn addIn in ide.AddIns)
			{
				if (addIn.Object == null) continue;
				try
				{
					addIn.Disconnect();
				}
				catch (Exception e)
				{
					ide.Output.WriteLine("Add-in " + addIn.ProgID + " failed to disconnect: " + e.Message);
				}
			}
			ide.AddIns.Clear();
		}
	}
}
