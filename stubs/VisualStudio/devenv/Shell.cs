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
		private IdeOptions options;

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

		/// <summary>Loads each add-in, calls OnConnection (and OnAddInsUpdate on those connected) for all and then OnStartupComplete; a failing add-in is reported.</summary>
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
					addInsUpdate(connected);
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

		/// <summary>As Visual Studio, when the set of loaded add-ins changes: OnAddInsUpdate on each connected add-in.</summary>
		private void addInsUpdate(List<IdeAddIn> connected)
		{
			foreach (IdeAddIn addIn in connected)
			{
				try
				{
					addIn.AddInsUpdate();
				}
				catch (Exception e)
				{
					ide.Output.WriteLine("Add-in " + addIn.ProgID + " failed in OnAddInsUpdate: " + e);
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
						ide.Output.WriteLine(command.Name + "  \"" + command.ButtonText + "\"" + (command.IsAvailable ? "" : "  " + unavailable(command)));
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
				case "open":
					open(rest);
					break;
				case "select":
					select(rest);
					break;
				case "options":
					if (options == null) options = new IdeOptions(ide);
					if (rest.Length == 0 && !options.IsOpen)
						foreach (string page in options.PageNames.Keys) ide.Output.WriteLine(page);
					else options.Show(rest.Length == 0 ? null : rest);
					break;
				case "option":
					if (options == null || rest.IndexOf(' ') < 0) ide.Output.WriteLine("Usage: option <ControlName> <true|false|text>");
					else options.Set(rest.Substring(0, rest.IndexOf(' ')), rest.Substring(rest.IndexOf(' ') + 1));
					break;
				case "click":
					if (options == null) ide.Output.WriteLine("The Options dialog is not open");
					else options.Click(rest);
					break;
				case "ok":
				case "cancel":
					if (options == null) ide.Output.WriteLine("The Options dialog is not open");
					else options.Close(verb == "ok");
					break;
				case "wait":
					WaitWhileBusy();
					break;
				case "navigate":
					navigate(rest);
					break;
				case "help":
					ide.Output.WriteLine("Commands: menus | commands | exec <Full.Command.Name> [argument] | open <file> [line [column]] | select <Solution\\Project\\Folder\\File> | tasks | options [page] | option <ControlName> <value> | click <ButtonName> | ok | cancel | quit");
					break;
				default:
					ide.Output.WriteLine("Unknown input '" + verb + "'; type help");
					break;
			}
			return true;
		}

		/// <summary>open &lt;file&gt; [line [column]]: opens the file (relative to the solution's folder or the current one) and puts the caret there.</summary>
		private void open(string rest)
		{
			string[] parts = rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int line = 1, column = 1;
			if (parts.Length == 0 || parts.Length > 1 && !int.TryParse(parts[1], out line) || parts.Length > 2 && !int.TryParse(parts[2], out column))
			{
				ide.Output.WriteLine("Usage: open <file> [line [column]]");
				return;
			}
			string path = parts[0];
			if (!File.Exists(path) && ide.Solution.FileName.Length > 0) path = Path.Combine(Path.GetDirectoryName(ide.Solution.FileName), path);
			if (!File.Exists(path))
			{
				ide.Output.WriteLine("No file " + parts[0]);
				return;
			}
			openAt(path, line, column);
		}

		/// <summary>Opens the file as the active document with the caret at the line and column.</summary>
		private void openAt(string path, int line, int column)
		{
			IdeDocument document = ide.IdeDocuments.Open(path, null);
			document.Activate();
			((TextDocument) document.Object("TextDocument")).Selection.MoveToPoint(((IdeTextDocument) document.Object("TextDocument")).PointAt(line, column));
		}

		/// <summary>How menus and commands mark a command that QueryStatus doesn't enable.</summary>
		private static string unavailable(IdeCommand command)
		{
			return (command.QueryStatus() & EnvDTE.vsCommandStatus.vsCommandStatusInvisible) != 0 ? "(hidden)" : "(disabled)";
		}

		/// <summary>select &lt;path&gt;: selects an item of Solution Explorer by its names from the solution's (which may be left out) and activates Solution Explorer.</summary>
		private void select(string path)
		{
			IdeSolutionExplorer explorer = ide.SolutionExplorer;
			string solutionName = (string) ide.Solution.Properties.Item("Name").Value;
			path = path.Replace('/', '\\').Trim('\\');
			if (path != solutionName && !path.StartsWith(solutionName + "\\")) path = solutionName + (path.Length > 0 ? "\\" + path : "");
			try
			{
				explorer.GetItem(path).Select(vsUISelectionType.vsUISelectionTypeSelect);
				ide.Windows.Item(IdeWindows.SolutionExplorerKind).Activate();
				ide.Output.WriteLine("Solution Explorer: " + path);
			}
			catch (ArgumentException e)
			{
				ide.Output.WriteLine(e.Message);
			}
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
					ide.Output.WriteLine(indent + "  " + mark + control.Caption + "  [" + button.Command.Name + "]" + (button.Command.IsAvailable ? "" : " " + unavailable(button.Command)));
				else ide.Output.WriteLine(indent + "  " + mark + control.Caption);
			}
		}

		/// <summary>
		/// Waits (up to ten minutes) while an add-in is busy: while one of its commands named Abort is enabled, as during a
		/// test run, and then until the add-in's threads that wrote have ended (their last lines written).
		/// </summary>
		public void WaitWhileBusy()
		{
			DateTime end = DateTime.Now.AddMinutes(10);
			System.Threading.Thread.Sleep(200);
			while (DateTime.Now < end && (busy() || ide.IdeOutput.WritersRunning(System.Threading.Thread.CurrentThread))) System.Threading.Thread.Sleep(100);
		}

		private bool busy()
		{
			foreach (IdeCommand command in ide.IdeCommands)
				if (command.Name.EndsWith(".Abort") && command.IsAvailable) return true;
			return false;
		}

		/// <summary>navigate &lt;n&gt;: navigates to the n-th item of the Task List, as a double-click on it does.</summary>
		private void navigate(string rest)
		{
			IdeTaskItems items = (IdeTaskItems) ((TaskList) ide.Windows.Item(IdeWindows.TaskListKind).Object).TaskItems;
			int n;
			if (!int.TryParse(rest, out n) || n < 1 || n > items.Count)
			{
				ide.Output.WriteLine("Usage: navigate <n> (1 to " + items.Count + ", as tasks lists them)");
				return;
			}
			if (items[n].OpensItsFile) openAt(items[n].FileName, items[n].Line, 1);
			else ide.IdeEvents.IdeTaskListEvents.RaiseTaskNavigated(items[n]);
		}

		/// <summary>Shuts the add-ins down (OnBeginShutdown, OnDisconnection), once a test run has ended.</summary>
		public void Quit()
		{
			WaitWhileBusy();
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
