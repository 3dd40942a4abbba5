using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AlneRio.Configuration;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Coverage;
using AlneRio.TestRunner.Framework;
using AlneRio.Tests.Run;
using Microsoft.Win32;
using Xunit;
using DTE = EnvDTE.DTE;
using Project = EnvDTE.Project;

namespace AlneRio.Tests.Coverage
{
	/// <summary>
	/// Test With NCover: NCoverCoverageTestRunner created and sited as TestRunnersService does, with the stand-ins of
	/// NCover.Console and NCoverExplorer registered (or not) for the test's duration as their installers would.
	/// </summary>
	public class NCoverCoverageTestRunnerTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "bin", "stubs"));
		static readonly string AdHocExample = Path.GetFullPath(Path.Combine(Bin, "..", "..", "AdHocExample", "bin", "AdHocExample.dll"));
		/// <summary>
		/// Only the coverage-run test registers this key, so Dispose deletes it with
		/// throwOnMissingSubKey set to false.
		/// </summary>
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests NCover Ad hoc";
		const string SolutionName = "AlneRio.Tests NCover";

		readonly AddInContainer addIn = new AddInContainer();
		readonly NCoverCoverageTestRunner runner = new NCoverCoverageTestRunner();
		readonly RunRecorder recorder = new RunRecorder();
		readonly RegistryEntries registry = new RegistryEntries();

		public NCoverCoverageTestRunnerTests()
		{
			// The chain DTE, Solution, Properties and Item("Name") yields SolutionName. The
			// coverage folder name and the report's project attribute are checked against it.
			var name = Automation.Of<EnvDTE.Property>(new Dictionary<string, object> { { "get_Value", SolutionName } });
			var properties = Automation.Of<EnvDTE.Properties>(new Dictionary<string, object> { { "Item", name } });
			var solution = Automation.Of<EnvDTE.Solution>(new Dictionary<string, object> { { "get_Properties", properties } });
			DTE dte = Automation.Of<DTE>(new Dictionary<string, object> { { "get_Version", "9.0" }, { "get_Solution", solution } });
			Project project = Automation.Of<Project>(new Dictionary<string, object> { { "get_DTE", dte }, { "get_Name", "AdHocExample" } });

			// DTE goes into Services directly and the other services through AddService, all
			// before the runner is added and given its project.
			addIn.Services[typeof(DTE)] = dte;
			addIn.AddService(new AnyCpuService());
			addIn.AddService(new TypeMockService());
			addIn.Add(runner);
			runner.CurrentProject = project;

			// Neither tool registered (the machine's own registration is put back afterwards).
			foreach (string key in new[] { @"Software\Gnoso\NCoverExplorer", @"Software\KiwiNova\NCoverExplorer" })
				registry.Set(Registry.CurrentUser, key, "Application", null);
			registry.Set(Registry.CurrentUser, @"SOFTWARE\Gnoso\NCover", "InstallDir", null);
		}

		public void Dispose()
		{
			addIn.Dispose();
			registry.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey, false);
		}

		void registerStandIns()
		{
			// These values point NCover's install folder and the explorer's application at the
			// tools under bin/stubs. Set returns the RegistryEntries, so the calls chain.
			registry.Set(Registry.CurrentUser, @"SOFTWARE\Gnoso\NCover", "InstallDir", Path.Combine(Stubs, "NCover"))
				.Set(Registry.CurrentUser, @"SOFTWARE\Gnoso\NCover", "CurrentVersion", "3.4.18")
				.Set(Registry.CurrentUser, @"Software\Gnoso\NCoverExplorer", "Application", Path.Combine(Stubs, "NCoverExplorer", "NCoverExplorer.exe"))
				.Set(Registry.CurrentUser, @"Software\Gnoso\NCoverExplorer", "CurrentVersion", "3.4.18");
		}

		[Fact]
		public void IsAvailableOnlyWhenNCoverExplorerIsRegistered()
		{
			// The same runner instance is asked twice, so the test expects availability to follow
			// the registry as it is at each call.
			Assert.False(runner.Available);
			registerStandIns();
			Assert.True(runner.Available);
		}

		[Fact]
		public void RunsTheTestsUnderNCoverAndWritesTheCoverageOfTheAssembliesWithPdbs()
		{
			registerStandIns();
			AddInContainer.RegisterAdHocRunner(AdHocKey);

			runner.RunStarted(this, EventArgs.Empty);
			// The last argument names one test in member-ID form, "M:" followed by the method's
			// full name. The recorder fills both sink roles.
			TestRunResult result = runner.Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Passes");
			runner.RunFinnished(this, EventArgs.Empty);

			// Each assertion message carries the recorded lines, so a failure shows the run's
			// output.
			Assert.True(result != null && result.IsExecuted, string.Join("\n", recorder.Lines));
			Assert.True(recorder.Summaries.Count == 1, string.Join("\n", recorder.Lines));
			Assert.True(recorder.Summaries[0].IsSuccess);
			Assert.Contains("INFO: NCover v3.4.18 - Code Coverage Analysis for .NET - http://ncover.com", recorder.Lines);
			// Coverage files land under the temp folder in a subfolder named after the solution,
			// and exactly one AdHocExample.*.xml file is expected there.
			string coverageDir = Path.Combine(Path.GetTempPath(), @"TortaTec\AlneRio.NET 2.0\Coverage", SolutionName);
			string[] coverageFiles = Directory.GetFiles(coverageDir, "AdHocExample.*.xml");
			Assert.Single(coverageFiles);
			XmlDocument coverage = new XmlDocument();
			coverage.Load(coverageFiles[0]);
			Assert.Equal(SolutionName, coverage.DocumentElement.GetAttribute("project"));
			Assert.Equal("AdHocExample", ((XmlElement)coverage.SelectSingleNode("/coverage/module")).GetAttribute("assembly"));
		}

		[Fact]
		public void ReportsThatNCoverIsMissing()
		{
			// Nothing is registered in this test, so Run returns null instead of a result, and no
			// test name is passed.
			Assert.Null(runner.Run(recorder, recorder, AdHocExample, null));
			Assert.Contains("INFO: Couldn't find installed version of NCover.", recorder.Lines);
		}
	}
}
