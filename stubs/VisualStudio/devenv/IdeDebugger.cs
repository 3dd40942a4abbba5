// Stand-in for Visual Studio's IDE (devenv.exe): its debugger, in the plainest form. It lists this machine's processes,
// records and prints an attach with the engine asked for, starts the startup project's start program, and goes back to
// design mode (OnEnterDesignMode) when it detaches or the started program ends. It neither stops nor steps a program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EnvDTE;
using EnvDTE80;
using Debugger = EnvDTE.Debugger;
using Process = EnvDTE.Process;
using StackFrame = EnvDTE.StackFrame;

namespace DevEnv
{
	public class IdeDebugger : Debugger
	{
		private readonly Ide ide;
		private readonly List<IdeProcess> attached = new List<IdeProcess>();

		public IdeDebugger(Ide ide)
		{
			this.ide = ide;
		}

		/// <summary>The processes the debugger is attached to (Attach2, or started by Go).</summary>
		public IList<IdeProcess> Attached
		{
			get { lock (attached) return attached.ToArray(); }
		}

		/// <summary>Design mode has no current stack frame.</summary>
		public StackFrame CurrentStackFrame { get { return null; } }
		public Breakpoints Breakpoints { get { throw new NotImplementedException("The stand-in IDE's debugger has no breakpoints yet"); } }

		public Processes LocalProcesses
		{
			get { return new IdeProcesses(this, System.Diagnostics.Process.GetProcesses()); }
		}

		public void DetachAll()
		{
			IdeProcess[] processes;
			lock (attached)
			{
				processes = attached.ToArray();
				attached.Clear();
			}
			foreach (IdeProcess process in processes)
				ide.Output.WriteLine("Debugger: detached from " + process.ProcessID + " (" + process.Name + ")");
			if (processes.Length > 0)
				ide.IdeEvents.IdeDebuggerEvents.RaiseOnEnterDesignMode();
		}

		/// <summary>
		/// In design mode, starts the startup project under the debugger: its start program with its arguments and working
		/// folder when its StartAction is prjStartActionProgram, otherwise the program it builds. Design mode comes back when
		/// the program ends.
		/// </summary>
		public void Go(bool WaitForBreakOrEnd = true)
		{
			Project project = startupProject();
			Properties properties = project.ConfigurationManager.ActiveConfiguration.Properties;
			string program, arguments = "", workingDirectory = null;
			if (Equals(properties.Item("StartAction").Value, VSLangProj.prjStartAction.prjStartActionProgram))
			{
				program = (string) properties.Item("StartProgram").Value;
				arguments = (string) properties.Item("StartArguments").Value ?? "";
				workingDirectory = (string) properties.Item("StartWorkingDirectory").Value;
			}
			else
			{
				IEnumerator<string> urls = builtFiles(project);
				program = urls.MoveNext() ? new Uri(urls.Current).LocalPath : null;
			}
			if (string.IsNullOrEmpty(program)) throw new InvalidOperationException("The project " + project.Name + " has no program to start");

			ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
			// A .NET program runs through mono here.
			if (Path.DirectorySeparatorChar == '/' && program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
				startInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments);
			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetDirectoryName(program) : workingDirectory;
			ide.Output.WriteLine("Debugger: starting " + program + " " + arguments);

			System.Diagnostics.Process started = System.Diagnostics.Process.Start(startInfo);
			IdeProcess process = new IdeProcess(this, started.Id, Path.GetFileName(program));
			process.Attach2(IdeEngines.ManagedID);
			started.EnableRaisingEvents = true;
			started.Exited += delegate { ended(process, started); };
			if (started.HasExited) ended(process, started);
			if (WaitForBreakOrEnd) started.WaitForExit();
		}

		private void ended(IdeProcess process, System.Diagnostics.Process started)
		{
			lock (attached)
				if (!attached.Remove(process)) return;
			ide.Output.WriteLine("Debugger: " + process.ProcessID + " (" + process.Name + ") exited with code " + started.ExitCode);
			ide.IdeEvents.IdeDebuggerEvents.RaiseOnEnterDesignMode();
		}

		private Project startupProject()
		{
			string name = (string) ide.Solution.Properties.Item("StartupProject").Value;
			foreach (Project project in ide.Solution)
				if (project.Name == name || (name ?? "").StartsWith(project.Name + " (")) return project;
			throw new InvalidOperationException("No startup project '" + name + "'");
		}

		private static IEnumerator<string> builtFiles(Project project)
		{
			foreach (OutputGroup group in project.ConfigurationManager.ActiveConfiguration.OutputGroups)
				if (group.CanonicalName == "Built")
					foreach (object url in (object[]) group.FileURLs)
						yield return (string) url;
		}

		internal void Attach(IdeProcess process, Engine engine)
		{
			lock (attached)
				if (!attached.Contains(process)) attached.Add(process);
			ide.Output.WriteLine("Debugger: attached to " + process.ProcessID + " (" + process.Name + ") with engine " + engine.ID);
		}
	}

	public class IdeProcesses : Processes
	{
		private readonly List<IdeProcess> list = new List<IdeProcess>();

		public IdeProcesses(IdeDebugger debugger, System.Diagnostics.Process[] processes)
		{
			foreach (System.Diagnostics.Process process in processes)
			{
				string name;
				try { name = process.ProcessName; }
				catch (Exception) { continue; }
				list.Add(new IdeProcess(debugger, process.Id, name));
			}
		}

		public int Count { get { return list.Count; } }

		/// <summary>By 1-based index or by process ID.</summary>
		public Process Item(object index)
		{
			int i = Convert.ToInt32(index);
			if (i >= 1 && i <= list.Count) return list[i - 1];
			throw new ArgumentException("No process " + index);
		}
	}

	/// <summary>A local process, seen through the default (local) transport.</summary>
	public class IdeProcess : Process2
	{
		private readonly IdeDebugger debugger;

		public IdeProcess(IdeDebugger debugger, int id, string name)
		{
			this.debugger = debugger;
			ProcessID = id;
			Name = name;
		}

		public int ProcessID { get; private set; }
		public string Name { get; private set; }
		public Transport Transport { get { return new IdeTransport(); } }

		/// <summary>Attaches with an Engine, an engine's ID or name, or an array of them (the first one).</summary>
		public void Attach2(object Engines = null)
		{
			object engine = Engines is Array && ((Array) Engines).Length > 0 ? ((Array) Engines).GetValue(0) : Engines;
			Engine chosen = engine as Engine ?? new IdeEngines().Item(engine ?? IdeEngines.ManagedID);
			try { System.Diagnostics.Process.GetProcessById(ProcessID); }
			catch (ArgumentException) { throw new InvalidOperationException("Process " + ProcessID + " is not running"); }
			debugger.Attach(this, chosen);
		}

		public override bool Equals(object obj)
		{
			return obj is IdeProcess && ((IdeProcess) obj).ProcessID == ProcessID;
		}

		public override int GetHashCode()
		{
			return ProcessID;
		}
	}

	public class IdeTransport : Transport
	{
		public Engines Engines { get { return new IdeEngines(); } }
	}

	/// <summary>The debug engines of the local transport.</summary>
	public class IdeEngines : Engines
	{
		public const string ManagedID = "{449EC4CC-30D2-4032-9256-EE18EB41B62B}";

		private static readonly IdeEngine[] engines = {
			new IdeEngine("{FB0D4648-F776-4980-95F8-BB7F36EBC1EE}", "Managed (v4.0)"),
			new IdeEngine(ManagedID, "Managed (v2.0, v1.1, v1.0)"),
			new IdeEngine("{3B476D35-A401-11D2-AAD4-00C04F990171}", "Native"),
			new IdeEngine("{92EF0900-2251-11D2-B72E-0000F87572EF}", "Mixed"),
			new IdeEngine("{5AF6F83C-B555-11D1-8418-00C04FA302A1}", "T-SQL"),
			new IdeEngine("{F200A7E7-DEA5-11D0-B854-00A0244A1DE2}", "Script"),
		};

		public int Count { get { return engines.Length; } }

		/// <summary>By 1-based index, or by ID or name.</summary>
		public Engine Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= engines.Length) return engines[(int) index - 1];
			foreach (IdeEngine engine in engines)
				if (string.Equals(engine.ID, index as string, StringComparison.OrdinalIgnoreCase) || engine.Name == index as string) return engine;
			throw new ArgumentException("No debug engine " + index);
		}
	}

	public class IdeEngine : Engine
	{
		public IdeEngine(string id, string name)
		{
			ID = id;
			Name = name;
		}

		public string ID { get; private set; }
		public string Name { get; private set; }
	}

	public class IdeDebuggerEvents : DebuggerEvents
	{
		public event _dispDebuggerEvents_OnEnterDesignModeEventHandler OnEnterDesignMode;

		internal void RaiseOnEnterDesignMode()
		{
			_dispDebuggerEvents_OnEnterDesignModeEventHandler handler = OnEnterDesignMode;
			if (handler != null) handler(dbgEventReason.dbgEventReasonNone);
		}
	}
}
