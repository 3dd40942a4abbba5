/*
 * Runs the ad-hoc example's tests through DebugTestRunner and DebugProjectTestRunner, built from
 * testRunner XML by AddInContainer.AddRunServices. The Ide writes its debugger events into an
 * IdeText, and the tests read them back. The first class configures three runners of one type on
 * one Ide that differ only by debugEngine, and it parses the attach line with a regular
 * expression. The second class opens the example solution and checks the host's start and exit
 * lines, then checks that the project's StartProgram and the solution's StartupProject are left
 * empty. Each class registers the ad-hoc runner key in its constructor and deletes it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using AlneRio.Configuration;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.Tests.Run;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;
using DevEnv;
using Ide = DevEnv.Ide;
using Project = EnvDTE.Project;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Debugger
{
	/// <summary>
	/// Test With Debugger: DebugTestRunner created and sited as TestRunnersService does, in the stand-in IDE, whose
	/// debugger reports the attach; the ad-hoc runner registered as an installer would.
	/// </summary>
	public class DebugTestRunnerTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string AdHocExample = Path.GetFullPath(Path.Combine(Bin, "..", "..", "AdHocExample", "bin", "AdHocExample.dll"));
		/// <summary>
		/// Both classes in this file use the same key name, and each deletes it with
		/// throwOnMissingSubKey false.
		/// </summary>
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests Debugger Ad hoc";
		/// <summary>
		/// The engine ID handed to the 'Native' runner's debugEngine attribute and expected back in
		/// the attach line.
		/// </summary>
		const string Native = "{3B476D35-A401-11D2-AAD4-00C04F990171}";

		readonly IdeText output = new IdeText();
		readonly Ide ide;
		readonly AddInContainer addIn = new AddInContainer();
		readonly RunRecorder recorder = new RunRecorder();
		readonly TestRunnersService testRunners;
		readonly Project project;

		public DebugTestRunnerTests()
		{
			AddInContainer.RegisterAdHocRunner(AdHocKey);

			// The writer is wrapped in TextWriter.Synchronized, and IdeText also locks each write
			// and read, so the IDE's output can be read while another thread may still be writing.
			ide = new Ide(TextWriter.Synchronized(output));
			project = Automation.Of<Project>(new Dictionary<string, object> { { "get_DTE", ide }, { "get_Name", "AdHocExample" } });
			// Three runners share one type: 'Debug' names no engine, 'Native' names the Native ID,
			// and 'Unknown' names an ID the debugger has no engine for.
			testRunners = addIn.AddRunServices(ide,
				"<testRunner name='Debug' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.DebugTestRunner' />"
				+ "<testRunner name='Native' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.DebugTestRunner' debugEngine='" + Native + "' />"
				+ "<testRunner name='Unknown' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.DebugTestRunner' debugEngine='{00000000-0000-0000-0000-000000000000}' />");
		}

		public void Dispose()
		{
			addIn.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey, false);
		}

		ITestRunner runner(string name)
		{
			// Each runner is an IProjectTestRunner and needs a current project; this project
			// answers get_DTE with the same ide.
			ITestRunner testRunner = testRunners.GetTestRunner(name);
			((IProjectTestRunner)testRunner).CurrentProject = project;
			return testRunner;
		}

		/// <summary>The process the stand-in reports attaching to, and the engine.</summary>
		Match attach()
		{
			// Group 1 is the process ID in digits and group 2 is the braced engine ID. For example
			// "Debugger: attached to 4242 (mono) with engine {...}" gives 4242. When no line
			// matches, the assert fails with the whole output as its message.
			Match match = Regex.Match(output.ToString(), @"Debugger: attached to (\d+) \(.*\) with engine (\{[-0-9A-F]+\})");
			Assert.True(match.Success, output.ToString());
			return match;
		}

		[Fact]
		public void AttachesTheManagedDebuggerToTheTestProcessAndRunsTheTest()
		{
			TestRunResult result = runner("Debug").Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Fails");

			// The Fails example is expected to fail, and its one summary carries the test's own
			// message.
			Assert.True(result.IsExecuted && result.IsFailure, string.Join("\n", recorder.Lines));
			Assert.Equal("Fails as expected.", Assert.Single(recorder.Summaries).Message);
			Match attached = attach();
			Assert.Equal("{449EC4CC-30D2-4032-9256-EE18EB41B62B}", attached.Groups[2].Value);
			// Reading /proc/<pid>/cmdline identifies the attached process as the test host by its
			// command line; this works only where a Linux-style /proc exists.
			string commandLine = File.ReadAllText("/proc/" + attached.Groups[1].Value + "/cmdline");
			Assert.Contains("AlneRio.TestRunner.Host.exe", commandLine);
			Assert.Contains("Debugger: detached from " + attached.Groups[1].Value, output.ToString());
		}

		[Fact]
		public void TheConfiguredEngineIsChosen()
		{
			TestRunResult result = runner("Native").Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Passes");

			Assert.True(result.IsSuccess, string.Join("\n", recorder.Lines));
			// Without passing debugEngine through, the attach line would not show the configured
			// ID.
			Assert.Equal(Native, attach().Groups[2].Value);
		}

		[Fact]
		public void AnUnknownEngineIsReportedAndNothingRuns()
		{
			TestRunResult result = runner("Unknown").Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Passes");

			// A null result, no summaries and the error line together show that nothing was run.
			Assert.Null(result);
			Assert.Empty(recorder.Summaries);
			Assert.Contains(": Couldn't find Debug Engine with ID '{00000000-0000-0000-0000-000000000000}'", recorder.Lines);
		}
	}
}

namespace AlneRio.Tests.Debugger
{
	/// <summary>
	/// The version-1 path of Test With Debugger: DebugProjectTestRunner starts the test host as the project's start program
	/// under the stand-in IDE's debugger (DebugUtils.DebugProgram) and waits for design mode.
	/// </summary>
	public class DebugProjectTestRunnerTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string AdHocExample = Path.GetFullPath(Path.Combine(Bin, "..", "..", "AdHocExample", "bin", "AdHocExample.dll"));
		/// <summary>
		/// The example solution lies three folders above the test binaries.
		/// </summary>
		static readonly string Example = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "example", "Example.sln"));
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests Debugger Ad hoc";

		readonly IdeText output = new IdeText();
		readonly AddInContainer addIn = new AddInContainer();
		readonly RunRecorder recorder = new RunRecorder();

		public DebugProjectTestRunnerTests()
		{
			AddInContainer.RegisterAdHocRunner(AdHocKey);
		}

		public void Dispose()
		{
			addIn.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey, false);
		}

		[Fact]
		public void RunsTheTestHostAsTheProjectsStartProgramUnderTheDebugger()
		{
			Ide ide = new Ide(TextWriter.Synchronized(output));
			ide.OpenSolution(Example);
			// EnvDTE collections are indexed from 1, so Item(1) is the solution's first project.
			Project project = ide.Solution.Item(1);
			ITestRunner testRunner = addIn.AddRunServices(ide, "<testRunner name='Debug' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.DebugProjectTestRunner' />").GetTestRunner("Debug");
			((IProjectTestRunner)testRunner).CurrentProject = project;

			TestRunResult result = testRunner.Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Fails");

			Assert.True(result.IsExecuted);
			Assert.Equal("Fails as expected.", Assert.Single(recorder.Summaries).Message);
			// The host is started under mono, and its exit code is reported as 0 even though the
			// test fails; the test's result reaches the recorder instead.
			Assert.Matches(@"Debugger: starting mono .*AlneRio\.TestRunner\.Host\.exe", output.ToString());
			Assert.Matches(@"Debugger: \d+ \(mono\) exited with code 0", output.ToString());
			// After the run, both the project's StartProgram and the solution's StartupProject
			// read as empty strings.
			Assert.Equal("", project.ConfigurationManager.ActiveConfiguration.Properties.Item("StartProgram").Value);
			Assert.Equal("", ide.Solution.Properties.Item("StartupProject").Value);
		}
	}
}
