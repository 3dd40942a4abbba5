/*
 * Builds selected projects of a solution through the MSBuild engine and routes the log output to
 * an IHostFeedback. BuildProjects sets the Configuration property and hands everything to a
 * one-shot ProjectBuilder. ProjectBuilder runs the build on a separate STA thread and blocks until
 * that thread ends. During the run, a console logger passes each text line through write, where
 * BuildTask.TryParse decides between a task entry and plain text. TargetPathsLogger fills the
 * caller's targetPaths dictionary with the output path of each started project. One engine is
 * shared across calls; after each build its BuildEnabled flag is restored and all loggers are
 * unregistered.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;

namespace AlneRio.Services.Build
{
	public class MSBuildSolutionBuilder : ISolutionBuilder
	{
		private IHostFeedback hostFeedback;
		private LoggerVerbosity verbosity;
		private string solutionFile;
		private Engine engine;

		public MSBuildSolutionBuilder(
			IHostFeedback hostFeedback, LoggerVerbosity verbosity, string solutionFile)
		{
			this.hostFeedback = hostFeedback;
			this.verbosity = verbosity;
			this.solutionFile = solutionFile;

			string runtime = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
			this.engine = new Engine(runtime);
		}

		public bool BuildProjects(
			string[] projectItemNames, 
			string solutionConfiguration, 
			System.Collections.IDictionary properties,
			System.Collections.IDictionary targetPaths)
		{
			// Writes into the caller's dictionary, so this entry replaces any earlier
			// Configuration value and remains there after the call.
			properties["Configuration"] = solutionConfiguration;

			ProjectBuilder projectBuilder = new ProjectBuilder(
				engine,
				hostFeedback, verbosity, solutionFile,
				projectItemNames, properties, targetPaths);

			return projectBuilder.Build();
		}

		private class ProjectBuilder
		{
			private Engine engine;
			private IHostFeedback hostFeedback;
			private LoggerVerbosity verbosity;
			private string solutionFile;
			private string[] projectItemNames;
			private System.Collections.IDictionary properties;
			private System.Collections.IDictionary targetPaths;
			private bool result;

			public ProjectBuilder(
				Engine engine, IHostFeedback hostFeedback,
				LoggerVerbosity verbosity, string solutionFile, 
				string[] projectItemNames, System.Collections.IDictionary properties,
				System.Collections.IDictionary targetPaths)
			{
				this.engine = engine;
				this.hostFeedback = hostFeedback;
				this.verbosity = verbosity;
				this.solutionFile = solutionFile;
				this.projectItemNames = projectItemNames;
				this.properties = properties;
				this.targetPaths = targetPaths;
			}

			public bool Build()
			{
				// Build on a separate thread so AlneRio's busy
				// cursor doesn't masquerade as the build progress
				Thread worker = new Thread(new ThreadStart(run));
				// The apartment is set before Start. Join blocks the caller until run finishes, so
				// result is read only after the worker has set it; it stays false if run fails.
				worker.ApartmentState = ApartmentState.STA;
				worker.Name = "ProjectBuilder";
				worker.Start();
				worker.Join();
				return result;
			}

			private void run()
			{
				// Saved so the finally block can restore the engine's previous setting whatever
				// the build outcome.
				bool buildEnabled = engine.BuildEnabled;

				try 
				{
					engine.BuildEnabled = true;

					ConsoleLogger logger = new ConsoleLogger(verbosity, write, null, null);
					engine.RegisterLogger(logger);
					// Records output paths into targetPaths as projects start; both loggers are
					// removed in finally.
					TargetPathsLogger targetPathsLogger = new TargetPathsLogger(targetPaths);
					engine.RegisterLogger(targetPathsLogger);

					// Called before any build output, so the host resets its pane before the first
					// line arrives.
					hostFeedback.BeginLogging();

					BuildPropertyGroup propertyGroup = new BuildPropertyGroup();
					// Every key and value must be a string; any other entry throws
					// InvalidCastException, which the catch below swallows, and the build reports
					// false.
					foreach (System.Collections.DictionaryEntry entry in properties)
					{
						propertyGroup.SetProperty((string)entry.Key, (string)entry.Value);
					}
					
					string[] targetNames = toTargetNames(projectItemNames);
					System.Collections.IDictionary targetOutputs = new System.Collections.Hashtable();
					result = engine.BuildProjectFile(
						solutionFile,
						targetNames,
						propertyGroup,
						targetOutputs
						);
				}
				catch (Exception ex)
				{
					// Exceptions are only traced, never rethrown, so a failed build reaches the
					// caller as a false result.
					System.Diagnostics.Trace.WriteLine(ex);
				}
				finally 
				{
					engine.BuildEnabled = buildEnabled;
					engine.UnregisterAllLoggers();
				}				
			}

			private void write(string text)
			{
				// The description group stops at CR or LF, so the appended newline never becomes
				// part of a parsed description.
				if (!text.EndsWith("\n")) text += Environment.NewLine; // Mono's ConsoleLogger writes lines without their end
				BuildTask buildTask = BuildTask.TryParse(text);
				if (buildTask == null) 
				{
					hostFeedback.LogTextMessage(text);
				}
				else
				{
					hostFeedback.LogBuildTask(text, buildTask);
				}
			}

			/// <summary>
			/// Example: "Tools\My.App" becomes "My.App" after the path is cut, then the target name
			/// "My_App".
			/// </summary>
			private static string[] toTargetNames(string[] projectItemNames)
			{
				string[] names = new string[projectItemNames.Length];
				for (int i = 0; i < projectItemNames.Length; i++)
				{
					string path = projectItemNames[i];
					string name = Path.GetFileName(path.Replace('\\', '/')); // "Solution\Project": Mono's Path splits at '/' only
					names[i] = toTargetName(name);
				}
				return names;
			}

			private static string toTargetName(string projectName)
			{
				return projectName.Replace('.', '_');
			}
		}

		/// <summary>
		/// Initialize subscribes only to ProjectStarted and skips the base wiring, so this logger
		/// writes no text and just collects paths.
		/// </summary>
		private class TargetPathsLogger : ConsoleLogger
		{
			System.Collections.IDictionary targetPaths;

			public TargetPathsLogger(System.Collections.IDictionary targetPaths)
			{
				this.targetPaths = targetPaths;
			}

			public override void Initialize(Microsoft.Build.Framework.IEventSource eventSource)
			{
				eventSource.ProjectStarted +=new ProjectStartedEventHandler(eventSource_ProjectStarted);
			}

			private void eventSource_ProjectStarted(object sender, ProjectStartedEventArgs e)
			{
				// Projects lacking either item are skipped. Keys are file names without extension,
				// so a later project with the same name overwrites the earlier entry.
				string targetPath = findTargetPath(e);
				if (targetPath != null)
				{
					string projectName = Path.GetFileNameWithoutExtension(e.ProjectFile);
					targetPaths[projectName] = targetPath;
				}
			}

			private static string findTargetPath(ProjectStartedEventArgs e)
			{
				// Mono's common targets have _OutDirItem and IntermediateAssembly where Microsoft's have the first two
				ITaskItem taskItemPath = findTaskItem(e.Items, "_OutputPathItem") ?? findTaskItem(e.Items, "_OutDirItem");
				ITaskItem taskItemOutput = findTaskItem(e.Items, "BuiltProjectOutputGroupKeyOutput") ?? findTaskItem(e.Items, "IntermediateAssembly");

				if (taskItemPath == null || taskItemOutput == null)
					return null;
				
				string outputPath = taskItemPath.ItemSpec;
				string outputName = Path.GetFileName(taskItemOutput.ItemSpec);
				string projectDirectory = Path.GetDirectoryName(e.ProjectFile);
				string targetPath = Path.Combine(outputPath, outputName);
				// Example: with project C:\src\App\App.csproj, folder bin\Debug\ and output
				// obj\Debug\App.exe, the result is C:\src\App\bin\Debug\App.exe; only the output's
				// file name is kept.
				return Path.Combine(projectDirectory, targetPath);
			}

			private static ITaskItem findTaskItem(System.Collections.IEnumerable items, string name)
			{
				// Each entry must be a DictionaryEntry with a string key; the first matching name
				// wins, and null means no entry has that name.
				foreach (System.Collections.DictionaryEntry item in items)
				{
					string itemName = (string)item.Key;
					if (itemName == name)
						return (ITaskItem)item.Value;
				}
				return null;
			}
		}
	}
}
