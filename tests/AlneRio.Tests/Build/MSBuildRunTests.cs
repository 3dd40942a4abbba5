using System;
using System.Configuration;
using System.IO;
using System.Xml;
using AlneRio.Configuration;
using AlneRio.Services;
using DevEnv;
using EnvDTE;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Build
{
	/// <summary>
	/// Run Test(s) through the MSBuild path: the add-in loaded in the stand-in IDE as Visual Studio 2005, whose Client
	/// runner's configuration names a targets file, builds the classic project tests/MSBuildExample with AlneRio.Services.2.0's
	/// MSBuildSolutionBuilder (Mono's Microsoft.Build.Engine) on a copy, then runs the built assembly.
	/// </summary>
	public class MSBuildRunTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Example = Path.GetFullPath(Path.Combine(Bin, "..", "..", "MSBuildExample"));
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests MSBuild Ad hoc";

		private readonly IdeText output = new IdeText();
		private readonly string copy = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.MSBuild-" + Guid.NewGuid());
		private readonly Shell shell;

		public MSBuildRunTests()
		{
			AlneRio.Tests.Run.AddInContainer.RegisterAdHocRunner(AdHocKey);
			Directory.CreateDirectory(copy);
			foreach (string file in Directory.GetFiles(Example))
				File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

			// The writer is synchronized because the add-in's writer threads write to it while the
			// shell thread also writes.
			global::DevEnv.Ide ide = new global::DevEnv.Ide(TextWriter.Synchronized(output)) { Version = "8.0" };
			ide.OpenSolution(Path.Combine(copy, "MSBuildExample.sln"));
			// The setup-state file is new for each test, so the add-in has no entry in it and
			// connects in ext_cm_UISetup mode.
			shell = new Shell(ide, copy + ".txt");
			shell.LoadAddIns(new string[] { Path.Combine(Bin, "AlneRio.AddIn") });

			// The Client runner configured as the add-in's configuration file would give it, targetsFile beside the file.
			string config = Path.Combine(copy, "runner.config");
			File.WriteAllText(config, "<testRunner name='Client' assemblyFile='AlneRio.dll' typeName='AlneRio.TestRunner.ClientTestRunner' targetsFile='MSBuildExample.targets' />");
			XmlDocument document = new XmlDocument();
			document.Load(config);
			// AddIns[0] is the add-in LoadAddIns has just connected, and its Object serves as the
			// service provider, so this step needs LoadAddIns to have run first.
			TestRunnersService testRunners = (TestRunnersService) ((IServiceProvider) ide.AddIns[0].Object).GetService(typeof(TestRunnersService));
			((IConfigurationSectionHandler) testRunners.GetTestRunner("Client")).Create(testRunners, null, document.DocumentElement);
		}

		public void Dispose()
		{
			// Quit waits while the add-in is busy and disconnects it before the copy and its
			// setup-state file are deleted.
			shell.Quit();
			File.Delete(copy + ".txt");
			Directory.Delete(copy, true);
			// Called without a second argument, DeleteSubKeyTree throws if the key is absent, so
			// this relies on the constructor's registration having created it.
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey);
		}

		private string ExamplesFile { get { return Path.Combine(copy, "Examples.cs"); } }

		private void runTests()
		{
			shell.Execute("open Examples.cs 7 5");
			shell.Execute("exec AlneRio.AlneRioAddIn.RunTests");
			// This returns once no command ending in .Abort is available and the writer threads
			// have ended, so the assertions see the whole run.
			shell.WaitWhileBusy();
		}

		[Fact]
		public void RunTests_BuildsWithTheRunnersTargetsAndRunsTheNewCode()
		{
			runTests();
			Assert.Contains("Build: \tMSBuildExample.targets: built MSBuildExample.dll", output.ToString());
			Assert.Contains("Expected 2 + 2 to be 5, was 4", output.ToString());

			// Changing the check from 5 to 4 makes the example pass, so "1 Passed" shows the
			// second run rebuilt the edited code. Clearing the output first keeps the first run's
			// lines out of that assertion.
			File.WriteAllText(ExamplesFile, File.ReadAllText(ExamplesFile).Replace("sum != 5", "sum != 4"));
			output.Clear();
			runTests();

			Assert.Contains("Status: 1 Passed, 0 Failed, 0 Skipped", output.ToString());
		}

		[Fact]
		public void RunTests_ACompileErrorStopsTheRun_WithATaskAtItsFileAndLine()
		{
			File.WriteAllText(ExamplesFile, File.ReadAllText(ExamplesFile).Replace("2 + 2;", "2 + 2"));
			runTests();

			Assert.Contains(ExamplesFile + "(8,", output.ToString());
			Assert.DoesNotContain("Test started", output.ToString());
			// Task items are numbered from 1, as the shell's tasks command lists them, so tasks[1]
			// is the compiler error.
			IdeTaskItems tasks = (IdeTaskItems) ((TaskList) shell.Ide.Windows.Item(IdeWindows.TaskListKind).Object).TaskItems;
			Assert.Equal(ExamplesFile, tasks[1].FileName);
			Assert.Equal(8, tasks[1].Line);
		}
	}
}
