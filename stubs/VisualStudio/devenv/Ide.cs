// Stand-in for Visual Studio's IDE (devenv.exe): the DTE automation object, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using EnvDTE;

namespace DevEnv
{
	/// <summary>The IDE: its DTE object, the add-ins it loaded, and the writer it reports to.</summary>
	public partial class Ide : DTE
	{
		private readonly IdeOutput output;
		private readonly IdeCommands commands;
		private readonly IdeWindows windows;
		private readonly IdeEvents events;
		private readonly IdeCommandBars commandBars;
		private readonly IdeStatusBar statusBar;
		private readonly List<IdeAddIn> addIns = new List<IdeAddIn>();
		private readonly string fileName;
		private readonly IdeDocuments documents;
		private IdeSolution solution;
		private readonly IdeDebugger debugger;
		private readonly IdeProperties projectsAndSolution = new IdeProperties();

		public Ide(TextWriter output) : this(output, typeof(Ide).Assembly.Location)
		{
		}

		public Ide(TextWriter output, string fileName)
		{
			this.output = new IdeOutput(output);
			this.fileName = fileName;
			events = new IdeEvents();
			commands = new IdeCommands(this);
			windows = new IdeWindows(this);
			commandBars = new IdeCommandBars();
			commands.Item("Edit.GoToDefinition", -1).AddControl(commandBars["Code Window"], 1); // the editor's context menu holds Visual Studio's own commands too
			statusBar = new IdeStatusBar(this.output);
			documents = new IdeDocuments(this);
			solution = new IdeSolution(this);
			debugger = new IdeDebugger(this);
			// Options > Projects and Solutions > Build and Run: "MSBuild project build output verbosity", Minimal by default
			projectsAndSolution.Set("MSBuildOutputVerbosity", 1);
		}

		public TextWriter Output { get { return output; } }
		public IdeOutput IdeOutput { get { return output; } }
		public IList<IdeAddIn> AddIns { get { return addIns; } }
		public IdeCommands IdeCommands { get { return commands; } }
		public IdeCommandBars IdeCommandBars { get { return commandBars; } }
		public IdeEvents IdeEvents { get { return events; } }
		public IdeWindows IdeWindows { get { return windows; } }
		public IdeDocuments IdeDocuments { get { return documents; } }
		public IdeSolutionExplorer SolutionExplorer { get { return (IdeSolutionExplorer) windows.Item(IdeWindows.SolutionExplorerKind).Object; } }

		/// <summary>Opens a solution (.sln) in place of the open one.</summary>
		public void OpenSolution(string slnFile)
		{
			solution = IdeSolution.Open(this, slnFile);
			output.WriteLine("Solution: " + solution.FileName + " (" + solution.Count + " projects)");
		}

		/// <summary>The project item of a file in the open solution, or null.</summary>
		public ProjectItem FindProjectItem(string path)
		{
			foreach (IdeProject project in solution.ProjectList)
			{
				Stack<IdeProjectItems> stack = new Stack<IdeProjectItems>();
				stack.Push(project.IdeProjectItems);
				while (stack.Count > 0)
					foreach (IdeProjectItem item in stack.Pop().List)
					{
						if (item.Path == path) return item;
						stack.Push(item.IdeProjectItems);
					}
			}
			return null;
		}

		/// <summary>Visual Studio's version: 10.0 (2010) unless set, e.g. to 8.0 (2005, whose add-ins may build through MSBuild).</summary>
		public string Version { get; set; } = "10.0";
		/// <summary>The edition that Visual Studio's profiling tools require (Team editions answer "Enterprise").</summary>
		public string Edition { get { return "Enterprise"; } }
		public string FileName { get { return fileName; } }
		public string RegistryRoot { get { return @"Software\Microsoft\VisualStudio\10.0"; } }
		public Commands Commands { get { return commands; } }
		public Windows Windows { get { return windows; } }
		public Window ActiveWindow { get { return windows.Active; } }
		public Window MainWindow { get { return windows.Main; } }
		public Events Events { get { return events; } }
		public object CommandBars { get { return commandBars; } }
		public StatusBar StatusBar { get { return statusBar; } }
		public vsIDEMode Mode { get { return vsIDEMode.vsIDEModeDesign; } }
		public ItemOperations ItemOperations { get { return new IdeItemOperations(this); } }

		/// <summary>Runs a command by its full name, as a menu click or the command window does.</summary>
		public void ExecuteCommand(string CommandName, string CommandArgs = "")
		{
			commands.Execute(CommandName, CommandArgs == "" ? null : CommandArgs);
		}

		public Document ActiveDocument { get { return documents.Active; } }
		public Debugger Debugger { get { return debugger; } }
		public IdeDebugger IdeDebugger { get { return debugger; } }
		public SourceControl SourceControl { get { throw later("SourceControl"); } }
		public Documents Documents { get { return documents; } }
		public SelectedItems SelectedItems { get { return new IdeSelectedItems(SolutionExplorer); } }
		public Solution Solution { get { return solution; } }
		public Properties get_Properties(string Category, string Page)
		{
			if (Category == "Environment" && Page == "ProjectsAndSolution") return projectsAndSolution;
			throw later("Properties");
		}

		/// <summary>Opening a URL: the stand-in writes it instead of showing a browser.</summary>
		private class IdeItemOperations : ItemOperations
		{
			private readonly TextWriter output;
			private readonly Ide ide;

			public IdeItemOperations(Ide ide)
			{
				this.ide = ide;
				output = ide.Output;
			}

			public Window Navigate(string URL = "", vsNavigateOptions Options = vsNavigateOptions.vsNavigateOptionsDefault)
			{
				output.WriteLine("Browser: " + URL);
				return null;
			}

			/// <summary>Opens the file as the active document (TeamCoverageTestRunner opens its coverage file so).</summary>
			public Window OpenFile(string FileName, string ViewKind = "{00000000-0000-0000-0000-000000000000}")
			{
				IdeDocument document = ide.IdeDocuments.Open(FileName, null);
				document.Activate();
				return document.Window;
			}
		}

		private static NotImplementedException later(string member)
		{
			return new NotImplementedException("The stand-in IDE has no " + member + " yet");
		}
	}
}
