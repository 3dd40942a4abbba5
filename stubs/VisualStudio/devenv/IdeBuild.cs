// Stand-in for Visual Studio's IDE (devenv.exe): building. The Build command of the selection (VSStd97 892) and
// SolutionBuild.Build build the projects with `dotnet build`, write its output to the "Build" pane and put the
// compiler's errors and warnings into the Task List; the shell services IVsSolution and IVsSolutionBuildManager
// (QueryService on the DTE) answer the up-to-date check of a project.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

namespace DevEnv
{
	public partial class Ide : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
	{
		private IdeBuilder builder;

		public IdeBuilder Builder { get { return builder ?? (builder = new IdeBuilder(this)); } }

		/// <summary>Gives the IUnknown of the solution's or the build manager's service (both the builder).</summary>
		public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			if (guidService != typeof(SVsSolution).GUID && guidService != typeof(SVsSolutionBuildManager).GUID) return unchecked((int) 0x80004002); // E_NOINTERFACE
			ppvObject = Marshal.GetIUnknownForObject(Builder);
			return 0;
		}
	}

	public class IdeBuilder : IVsSolution, IVsSolutionBuildManager
	{
		public const string VSStd97CmdID = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
		public const int cmdidBuildCtx = 892;

		private static readonly Regex diagnostic = new Regex(@"^\s*(?<file>[^\s(][^(]*)\((?<line>\d+),(?<column>\d+)\):\s*(?<kind>error|warning)\s+(?<code>\w+):\s*(?<text>.*?)(\s+\[[^\]]*\])?$");
		private readonly Ide ide;

		public IdeBuilder(Ide ide)
		{
			this.ide = ide;
			State = vsBuildState.vsBuildStateNotStarted;
		}

		public vsBuildState State { get; private set; }
		/// <summary>The number of projects that failed in the last build.</summary>
		public int FailedProjects { get; private set; }

		/// <summary>The Build command of the selection: the selected projects while Solution Explorer is active,
		/// else the active document's project, else the solution.</summary>
		public void BuildSelection()
		{
			List<IdeProject> projects = new List<IdeProject>();
			if (ide.ActiveWindow != null && ide.ActiveWindow.ObjectKind == IdeWindows.SolutionExplorerKind)
				foreach (IdeUIHierarchyItem item in ide.SolutionExplorer.Selected)
				{
					if (item.Object is Solution) projects.AddRange(AllProjects());
					IdeProject project = item.Object as IdeProject ?? (item.Object is ProjectItem ? ((ProjectItem) item.Object).ContainingProject as IdeProject : null);
					if (project != null && !projects.Contains(project)) projects.Add(project);
				}
			else if (ide.ActiveDocument != null && ide.ActiveDocument.ProjectItem != null)
				projects.Add((IdeProject) ide.ActiveDocument.ProjectItem.ContainingProject);
			Build(projects.Count > 0 ? projects : AllProjects());
		}

		public List<IdeProject> AllProjects()
		{
			List<IdeProject> projects = new List<IdeProject>();
			foreach (Project project in ((IdeSolution) ide.Solution).ProjectList)
				projects.Add((IdeProject) project);
			return projects;
		}

		/// <summary>Builds the projects one by one (each with the projects it references), as Visual Studio writes it to the Build pane.</summary>
		public bool Build(IList<IdeProject> projects)
		{
			State = vsBuildState.vsBuildStateInProgress;
			ide.IdeEvents.IdeBuildEvents.RaiseBuildBegin(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
			OutputWindowPane pane = buildPane();
			pane.Clear();
			int failed = 0;
			foreach (IdeProject project in projects)
			{
				pane.OutputString("------ Build started: Project: " + project.Name + ", Configuration: Debug Any CPU ------\n");
				if (!buildProject(project, pane)) failed++;
			}
			pane.OutputString("========== Build: " + (projects.Count - failed) + " succeeded, " + failed + " failed ==========\n");
			FailedProjects = failed;
			State = vsBuildState.vsBuildStateDone;
			return failed == 0;
		}

		private bool buildProject(IdeProject project, OutputWindowPane pane)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", "build \"" + project.FullName + "\" -nologo -v:m -clp:NoSummary -nodeReuse:false -p:UseSharedCompilation=false");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = Path.GetDirectoryName(project.FullName);
			// A host that runs MSBuild itself (dotnet test) leaves its MSBuild paths in the environment.
			foreach (string name in new List<string>(toKeys(info.EnvironmentVariables.Keys)))
				if (name.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase) || name.StartsWith("MSBUILD", StringComparison.Ordinal)) info.EnvironmentVariables.Remove(name);
			HashSet<string> reported = new HashSet<string>(); // MSBuild repeats the errors in its summary
			using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
			{
				process.ErrorDataReceived += (sender, e) => { if (e.Data != null) pane.OutputString(e.Data + "\n"); };
				process.BeginErrorReadLine();
				string line;
				while ((line = process.StandardOutput.ReadLine()) != null)
				{
					Match m = diagnostic.Match(line);
					if (m.Success && reported.Add(m.Value)) // an item of the pane: the next build's Clear removes it
						pane.OutputTaskItemString(line + "\n", m.Groups["kind"].Value == "error" ? vsTaskPriority.vsTaskPriorityHigh : vsTaskPriority.vsTaskPriorityMedium, "BuildCompile", vsTaskIcon.vsTaskIconCompile, m.Groups["file"].Value.Trim(), int.Parse(m.Groups["line"].Value), m.Groups["code"].Value + ": " + m.Groups["text"].Value, true);
					else pane.OutputString(line + "\n");
				}
				process.WaitForExit();
				return process.ExitCode == 0;
			}
		}

		private static IEnumerable<string> toKeys(System.Collections.ICollection keys)
		{
			foreach (string key in keys) yield return key;
		}

		private OutputWindowPane buildPane()
		{
			OutputWindowPanes panes = ((OutputWindow) ide.Windows.Item(IdeWindows.OutputWindowKind).Object).OutputWindowPanes;
			try
			{
				return panes.Item("Build");
			}
			catch (ArgumentException)
			{
				return panes.Add("Build");
			}
		}

		public int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy)
		{
			ppHierarchy = null;
			foreach (IdeProject project in AllProjects())
				if (project.UniqueName == pszUniqueName) ppHierarchy = new IdeProjectCfg(project);
			return ppHierarchy == null ? unchecked((int) 0x80070057) : 0; // E_INVALIDARG
		}

		public int FindActiveProjectCfg(IntPtr pvReserved1, IntPtr pvReserved2, IVsHierarchy pIVsHierarchy_RequestedProject, IVsProjectCfg[] ppIVsProjectCfg_Active)
		{
			ppIVsProjectCfg_Active[0] = (IdeProjectCfg) pIVsHierarchy_RequestedProject;
			return 0;
		}
	}

	/// <summary>A project's hierarchy and its active configuration: up to date while its assembly is newer than the
	/// project file and every source file below the project's folder (bin and obj aside).</summary>
	public class IdeProjectCfg : IVsHierarchy, IVsProjectCfg2, IVsBuildableProjectCfg
	{
		private readonly IdeProject project;

		public IdeProjectCfg(IdeProject project)
		{
			this.project = project;
		}

		public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
		{
			ppIVsBuildableProjectCfg = this;
			return 0;
		}

		public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady)
		{
			pfSupported[0] = 1;
			pfReady[0] = 1;
			return 0;
		}

		/// <summary>S_OK when up to date, E_FAIL when the project needs building.</summary>
		public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
		{
			string assembly = new Uri((string) ((object[]) ((IdeConfiguration) project.ConfigurationManager.ActiveConfiguration).OutputGroup.FileURLs)[0]).LocalPath;
			if (!File.Exists(assembly)) return unchecked((int) 0x80004005);
			DateTime built = File.GetLastWriteTimeUtc(assembly);
			string dir = Path.GetDirectoryName(project.FullName);
			List<string> inputs = new List<string> { project.FullName };
			foreach (string file in Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories))
				if (!file.StartsWith(Path.Combine(dir, "bin") + Path.DirectorySeparatorChar) && !file.StartsWith(Path.Combine(dir, "obj") + Path.DirectorySeparatorChar)) inputs.Add(file);
			foreach (string input in inputs)
				if (File.GetLastWriteTimeUtc(input) > built) return unchecked((int) 0x80004005);
			return 0;
		}
	}
}
