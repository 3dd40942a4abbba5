/*
 * Drives the add-in's Run Tests, Repeat Test Run, Abort and Build commands through a scripted
 * devenv shell against a private copy of the example solution, then checks the printed output and
 * the Task List. The constructor registers an ad hoc runner key, copies the example tree without
 * obj and bin folders, opens the copy's solution and loads the add-in, and Dispose undoes each
 * step. Most tests go through run, which places the caret, executes one command and waits until
 * the shell is idle, so assertions read finished output.
 */
using System;
using System.IO;
using AlneRio.Configuration;
using AlneRio.Services;
using DevEnv;
using EnvDTE;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.IdeRun
{
	/// <summary>
	/// Run Test(s), Repeat Test Run, Build and task navigation as devenv runs them: the add-in loaded from its .AddIn
	/// and config, on a copy of the README's example solution (builds write to the copy only).
	/// </summary>
	public class RunInIdeTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Three levels up from the test binaries, so the layout of the build output folder decides
		/// where the example tree is found.
		/// </summary>
		static readonly string Example = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "example"));
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests Ide Ad hoc";

		private readonly IdeText output = new IdeText();
		/// <summary>
		/// A new GUID per instance, and xUnit creates an instance per test, so no two tests share
		/// or overwrite one copy.
		/// </summary>
		private readonly string copy = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Ide-" + Guid.NewGuid());
		private readonly string setupState;
		private readonly Shell shell;

		public RunInIdeTests()
		{
			// Dispose deletes this whole registry subtree, so the key name must stay unique to
			// this class.
			AlneRio.Tests.Run.AddInContainer.RegisterAdHocRunner(AdHocKey);
			foreach (string file in Directory.GetFiles(Example, "*", SearchOption.AllDirectories))
			{
				// Strips the example root plus one separator, e.g.
				// example\Calculator\Calculator.cs becomes Calculator\Calculator.cs, which is
				// recreated under copy.
				string relative = file.Substring(Example.Length + 1);
				// Skips build outputs so the first build in the copy starts from source; the test
				// matches any path segment ending in obj or bin.
				if (relative.Contains("obj" + Path.DirectorySeparatorChar) || relative.Contains("bin" + Path.DirectorySeparatorChar)) continue;
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, relative)));
				File.Copy(file, Path.Combine(copy, relative));
			}
			setupState = copy + ".txt";
			// Synchronized because the Abort test polls this text while a run is still writing to
			// it.
			global::DevEnv.Ide ide = new global::DevEnv.Ide(TextWriter.Synchronized(output));
			ide.OpenSolution(Path.Combine(copy, "Example.sln"));
			shell = new Shell(ide, setupState);
			shell.LoadAddIns(new string[] { Path.Combine(Bin, "AlneRio.AddIn") });
		}

		public void Dispose()
		{
			// The shell quits before the copy is deleted, since the open solution and its build
			// outputs live inside it.
			shell.Quit();
			File.Delete(setupState);
			Directory.Delete(copy, true);
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey);
		}

		private string TestsFile { get { return Path.Combine(copy, "CalculatorTests", "CalculatorTests.cs"); } }

		private void run(string open, string command = "RunTests")
		{
			// A null open keeps the current selection, which Build and the MSTest run use after a
			// select command; otherwise it gives a caret line and column such as "10 5".
			if (open != null) shell.Execute("open CalculatorTests/CalculatorTests.cs " + open);
			shell.Execute("exec AlneRio.AlneRioAddIn." + command);
			shell.WaitWhileBusy();
		}

		private bool hasTask(Func<IdeTaskItem, bool> match)
		{
			// Task items are indexed from 1, as in the DTE automation model, hence the loop up to
			// Count inclusive.
			IdeTaskItems tasks = (IdeTaskItems) ((TaskList) shell.Ide.Windows.Item(IdeWindows.TaskListKind).Object).TaskItems;
			for (int i = 1; i <= tasks.Count; i++)
				if (match(tasks[i])) return true;
			return false;
		}

		[Fact]
		public void RunTests_OnAPassingMethod_BuildsAndPrintsTheRun()
		{
			run("10 5");

			string text = output.ToString();
			Assert.Contains("Build: ========== Build: 1 succeeded, 0 failed ==========", text);
			Assert.Contains("Test: ------ Test started: Assembly: CalculatorTests.dll ------", text);
			Assert.Contains("Test: 1 passed, 0 failed, 0 skipped, took ", text);
			Assert.Contains("Status: 1 Passed, 0 Failed, 0 Skipped", text);
		}

		[Fact]
		public void RunTests_AFailureBecomesATaskItemWithTheFileAndLineOfItsStack()
		{
			run("16 5");

			Assert.Contains("Test 'M:Example.CalculatorTests.SquaresANumber' failed: Expected 3 squared to be 6, was 9", output.ToString());
			Assert.True(hasTask(t => t.FileName == TestsFile && t.Line == 20));
		}

		[Fact]
		public void RunTests_AfterAnEditRunsTheNewCode_AndACompileErrorStopsTheRun()
		{
			run("16 5");
			File.WriteAllText(TestsFile, File.ReadAllText(TestsFile).Replace("if (square != 6)", "if (square != 9)"));
			// The write time is pushed ahead so the edit counts as newer than the last build's
			// outputs and the next run rebuilds; the second edit uses 4 seconds to stay ahead of
			// this one.
			File.SetLastWriteTimeUtc(TestsFile, DateTime.UtcNow.AddSeconds(2));
			run("16 5");
			Assert.Contains("Status: 1 Passed, 0 Failed, 0 Skipped", output.ToString());

			File.WriteAllText(TestsFile, File.ReadAllText(TestsFile).Replace("Square(3);", "Square(3)"));
			File.SetLastWriteTimeUtc(TestsFile, DateTime.UtcNow.AddSeconds(4));
			// Cleared so DoesNotContain sees only this run, since the earlier runs printed Test
			// started.
			output.Clear();
			run("16 5");

			Assert.Contains("error CS1002", output.ToString());
			Assert.DoesNotContain("Test started", output.ToString());
			Assert.True(hasTask(t => t.FileName == TestsFile && t.Line == 17 && t.Description.StartsWith("CS1002")));
		}

		[Fact]
		public void RepeatTestRun_RunsTheLastTargetsWhereverTheCaretIs()
		{
			run("10 5");
			output.Clear();
			// The caret now sits in SquaresANumber, yet the repeat runs AddsTwoNumbers from the
			// first run.
			run("16 5", "RepeatTestRun");

			Assert.Contains("Status: M:Example.CalculatorTests.AddsTwoNumbers (passed)", output.ToString());
			Assert.Contains("Status: 1 Passed, 0 Failed, 0 Skipped", output.ToString());
		}

		[Fact]
		public void Abort_StopsALongTest()
		{
			shell.Execute("open CalculatorTests/CalculatorTests.cs 30 5");
			shell.Execute("exec AlneRio.AlneRioAddIn.RunTests");
			// Polls up to 30 seconds for the test to start, so Abort hits a running test rather
			// than the build.
			for (DateTime end = DateTime.Now.AddSeconds(30); !output.ToString().Contains("Test started") && DateTime.Now < end; )
				System.Threading.Thread.Sleep(100);
			shell.Execute("exec AlneRio.AlneRioAddIn.Abort");
			shell.WaitWhileBusy();

			Assert.Contains("Status: Test(s) Aborted", output.ToString());
		}

		[Fact]
		public void Build_BuildsTheSelectedProject()
		{
			shell.Execute("select Calculator");
			run(null, "Build");

			Assert.Contains("Build: ------ Build started: Project: Calculator, Configuration: Debug Any CPU ------", output.ToString());
			Assert.Contains("Build: ========== Build: 1 succeeded, 0 failed ==========", output.ToString());
			Assert.True(File.Exists(Path.Combine(copy, "Calculator", "bin", "Debug", "net48", "Calculator.dll")));
		}

		[Fact]
		public void RunTests_OnTheMSTestProject_PrintsTheTotalsWithASkip_AndTheSkipsTaskOpensTheTest()
		{
			const string MSTestKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests Ide MSTest";
			// Registered only for this test and removed in finally, apart from AdHocKey, which
			// Dispose removes.
			AlneRio.Tests.Run.AddInContainer.RegisterMSTestRunner(MSTestKey);
			try
			{
				shell.Execute("select CalculatorMSTests");
				run(null);
				Assert.Contains("Test: 1 passed, 1 failed, 1 skipped (see 'Task List'), took ", output.ToString());

				shell.Execute("navigate 2");
				Assert.Contains("Editor: " + Path.Combine(copy, "CalculatorMSTests", "CalculatorMSTests.cs") + "(24,", output.ToString());
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(MSTestKey);
			}
		}

		[Fact]
		public void NavigatingASkippedTestsTask_OpensTheTest()
		{
			// Adds a Skipped task straight through the add-in's TaskListService, with no run, to
			// test navigation alone.
			TaskListService taskList = (TaskListService) ((IServiceProvider) shell.Ide.AddIns[0].Object).GetService(typeof(TaskListService));
			taskList.Add("Skipped", "M:Example.CalculatorTests.SquaresANumber");

			shell.Execute("navigate 1");

			Assert.Contains("Editor: " + TestsFile + "(15,", output.ToString());
		}
	}
}
