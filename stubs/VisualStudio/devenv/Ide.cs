// Stand-in for Visual Studio's IDE (devenv.exe): the DTE automation object, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using EnvDTE;

namespace DevEnv
{
	/// <summary>The IDE: its DTE object, the add-ins it loaded, and the writer it reports to.</summary>
	public class Ide : DTE
	{
		private readonly TextWriter output;
		private readonly IdeCommands commands;
		private readonly IdeWindows windows;
		private readonly IdeEvents events;
		private readonly IdeCommandBars commandBars;
		private readonly IdeStatusBar statusBar;
		private readonly List<IdeAddIn> addIns = new List<IdeAddIn>();
		private readonly string fileName;

		public Ide(TextWriter output) : this(output, typeof(Ide).Assembly.Location)
		{
		}

		public Ide(TextWriter output, string fileName)
		{
			this.output = output;
			this.fileName = fileName;
			events = new IdeEvents();
			commands = new IdeCommands(this);
			windows = new IdeWindows(this);
			commandBars = new IdeCommandBars();
			statusBar = new IdeStatusBar(output);
		}

		public TextWriter Output { get { return output; } }
		public IList<IdeAddIn> AddIns { get { return addIns; } }
		public IdeCommands IdeCommands { get { return commands; } }
		public IdeCommandBars IdeCommandBars { get { return commandBars; } }
		public IdeEvents IdeEvents { get { return events; } }
		public IdeWindows IdeWindows { get { return windows; } }

		public string Version { get { return "10.0"; } }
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
		public ItemOperations ItemOperations { get { return new IdeItemOperations(output); } }

		/// <summary>Runs a command by its full name, as a menu click or the command window does.</summary>
		public void ExecuteCommand(string CommandName, string CommandArgs = "")
		{
			commands.Execute(CommandName, CommandArgs == "" ? null : CommandArgs);
		}

		// Solutions, projects, documents, selection and the code model come with a later step.
		public Document ActiveDocument { get { throw later("ActiveDocument"); } }
		public Debugger Debugger { get { throw later("Debugger"); } }
		public SourceControl SourceControl { get { throw later("SourceControl"); } }
		public Documents Documents { get { throw later("Documents"); } }
		public SelectedItems SelectedItems { get { throw later("SelectedItems"); } }
		public Solution Solution { get { throw later("Solution"); } }
		public Properties get_Properties(string Category, string Page) { throw later("Properties"); }

		/// <summary>Opening a URL: the stand-in writes it instead of showing a browser.</summary>
		private class IdeItemOperations : ItemOperations
		{
			private readonly TextWriter output;

			public IdeItemOperations(TextWriter output)
			{
				this.output = output;
			}

			public Window Navigate(string URL = "", vsNavigateOptions Options = vsNavigateOptions.vsNavigateOptionsDefault)
			{
				output.WriteLine("Browser: " + URL);
				return null;
			}
		}

		private static NotImplementedException later(string member)
		{
			return new NotImplementedException("The stand-in IDE has no " + member + " yet");
		}
	}
}
