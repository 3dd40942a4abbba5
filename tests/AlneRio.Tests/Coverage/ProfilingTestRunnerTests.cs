/*
 * Each test sites one profiling runner in a fresh AddInContainer with a fake Visual Studio 10.0
 * DTE, then calls the runner directly with a RunRecorder as both sinks. The constructor clears the
 * install folder and SDK root values, registerStandIns sets them to the tools under bin/stubs, and
 * RegistryEntries restores the earlier values in Dispose. Runs work on copies of AdHocExample in a
 * temp folder. OpenedFiles records the reports the runner asks the IDE to open, and Dispose
 * deletes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Xml;
using AlneRio.Configuration;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Coverage;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.VSPerf;
using AlneRio.Tests.Run;
using Microsoft.Win32;
using Xunit;
using DTE = EnvDTE.DTE;

namespace AlneRio.Tests.Coverage
{
	/// <summary>
	/// Test With Team Coverage, VS Coverage and VS Performance: the runners created and sited as TestRunnersService
	/// does, with the stand-ins of the Performance Tools (VSInstr, VSPerfCmd) and the SDK's sn registered (or not) for
	/// the test's duration as their installers would.
	/// </summary>
	public class ProfilingTestRunnerTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "bin", "stubs"));
		static readonly string AdHocExampleDir = Path.GetFullPath(Path.Combine(Bin, "..", "..", "AdHocExample", "bin"));
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests Profiling Ad hoc";
		/// <summary>
		/// This key is both the fake DTE's RegistryRoot and the key whose InstallDir
		/// registerStandIns sets.
		/// </summary>
		const string VisualStudioKey = @"Software\Microsoft\VisualStudio\10.0";

		readonly AddInContainer addIn = new AddInContainer();
		readonly RunRecorder recorder = new RunRecorder();
		readonly RegistryEntries registry = new RegistryEntries();
		readonly OpenedFiles opened = new OpenedFiles();
		/// <summary>
		/// The GUID in "N" form keeps each test's folder apart from any other.
		/// </summary>
		readonly string testDir = Path.Combine(Path.GetTempPath(), "AlneRio.Tests Profiling " + Guid.NewGuid().ToString("N"));

		public ProfilingTestRunnerTests()
		{
			registry.Set(Registry.LocalMachine, VisualStudioKey, "InstallDir", null)
				.Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework", "sdkInstallRootv2.0", null);
		}

		public void Dispose()
		{
			addIn.Dispose();
			registry.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey, false);
			// Only the tests that copy the example create this folder.
			if (Directory.Exists(testDir)) Directory.Delete(testDir, true);
			foreach (string file in opened.Files)
				File.Delete(file);
		}

		/// <summary>
		/// The edition argument becomes the DTE's Edition, so a runner can be sited under
		/// Professional. Any name other than TeamCoverage or VSCoverage gives a
		/// PerformanceTestRunner.
		/// </summary>
		Component site(string name, string edition)
		{
			var solutionName = Automation.Of<EnvDTE.Property>(new Dictionary<string, object> { { "get_Value", "AlneRio.Tests " + name } });
			var properties = Automation.Of<EnvDTE.Properties>(new Dictionary<string, object> { { "Item", solutionName } });
			var solution = Automation.Of<EnvDTE.Solution>(new Dictionary<string, object> { { "get_Properties", properties } });
			// ItemOperations is the OpenedFiles instance, so each report the runner opens in the
			// IDE ends up in opened.Files.
			addIn.Services[typeof(DTE)] = Automation.Of<DTE>(new Dictionary<string, object> {
				{ "get_Version", "10.0" }, { "get_Edition", edition }, { "get_RegistryRoot", VisualStudioKey },
				{ "get_Solution", solution }, { "get_ItemOperations", opened } });
			addIn.AddService(new TypeMockService());
			Component runner = name == "TeamCoverage" ? new TeamCoverageTestRunner()
				: name == "VSCoverage" ? (Component)new CoverageTestRunner() : new PerformanceTestRunner();
			addIn.Add(runner);
			return runner;
		}

		void registerStandIns()
		{
			string ide = Path.Combine(Stubs, "VisualStudio", "Common7", "IDE");
			Directory.CreateDirectory(ide);
			registry.Set(Registry.LocalMachine, VisualStudioKey, "InstallDir", ide)
				.Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework", "sdkInstallRootv2.0", Path.Combine(Stubs, "SDK"));
		}

		[Theory]
		[InlineData("TeamCoverage")]
		[InlineData("VSCoverage")]
		[InlineData("VSPerformance")]
		public void IsAvailableOnlyWhenThePerformanceToolsAndSnAreRegistered(string name)
		{
			IDynamicTestRunner runner = (IDynamicTestRunner)site(name, "Enterprise");
			Assert.False(runner.Available);
			registerStandIns();
			Assert.True(runner.Available);
		}

		[Theory]
		[InlineData("TeamCoverage", "Coverage support is only available on Visual Studio Team editions.")]
		[InlineData("VSPerformance", "Profiling is only available on Visual Studio Team editions.")]
		public void IsUnavailableOutsideTheTeamEditions(string name, string reason)
		{
			registerStandIns();
			Component runner = site(name, "Professional");
			Assert.False(((IDynamicTestRunner)runner).Available);
			// Outside the team editions, Run returns null and the recorder's last relevant line
			// ends with the reason.
			Assert.Null(((ITestRunner)runner).Run(recorder, recorder, Path.Combine(AdHocExampleDir, "AdHocExample.dll"), null));
			Assert.Contains(recorder.Lines, line => line.EndsWith(reason));
		}

		[Theory]
		[InlineData("TeamCoverage", "instrumented for coverage.", "COVERAGE", ".coverage")]
		[InlineData("VSCoverage", "instrumented for coverage.", "COVERAGE", ".coverage")]
		[InlineData("VSPerformance", "instrumented for tracing.", "TRACE", ".vsp")]
		public void InstrumentsRunsTheTestsAndOpensTheReportInTheIde(string name, string instrumented, string mode, string extension)
		{
			registerStandIns();
			Directory.CreateDirectory(testDir);
			// The assembly and its companion files are copied, so instrumentation works on the
			// copy and leaves the original beside it as AdHocExample.dll.orig.
			foreach (string file in Directory.GetFiles(AdHocExampleDir, "AdHocExample.*"))
				File.Copy(file, Path.Combine(testDir, Path.GetFileName(file)));
			AddInContainer.RegisterAdHocRunner(AdHocKey);
			Component runner = site(name, "Enterprise");
			string assembly = Path.Combine(testDir, "AdHocExample.dll");

			TestRunResult result;
			((ITestRunnerListener)runner).RunStarted(this, EventArgs.Empty);
			try
			{
				result = ((ITestRunner)runner).Run(recorder, recorder, assembly, "M:AdHocExample.Examples.Passes");
			}
			finally
			{
				((ITestRunnerListener)runner).RunFinnished(this, EventArgs.Empty);
			}

			string lines = string.Join("\n", recorder.Lines);
			Assert.True(result != null && result.IsExecuted, lines);
			Assert.True(recorder.Summaries.Count == 1 && recorder.Summaries[0].IsSuccess, lines);
			Assert.True(File.Exists(assembly + ".orig"), lines);
			Assert.Contains("VSInstr: " + assembly + " " + instrumented, lines);
			// These two lines are the sn tool's own output for -Vr * and -Vu *: strong-name
			// verification is skipped for every assembly during the run and restored after it.
			Assert.Contains("Verification entry added for assembly '*'", lines);
			Assert.Contains("Verification entry for assembly '*' unregistered", lines);
			// Exactly one report is opened. Its extension and its root's mode attribute come from
			// the InlineData row, for example .vsp and TRACE for VSPerformance.
			string report = Assert.Single(opened.Files);
			Assert.Equal(extension, Path.GetExtension(report));
			XmlDocument collection = new XmlDocument();
			collection.Load(report);
			Assert.Equal(mode, collection.DocumentElement.GetAttribute("mode"));
		}

		[Fact]
		public void TeamCoverageVerifiesStrongNamesAgainWhenTheRunThrows()
		{
			registerStandIns();
			Directory.CreateDirectory(testDir);
			foreach (string file in Directory.GetFiles(AdHocExampleDir, "AdHocExample.*"))
				File.Copy(file, Path.Combine(testDir, Path.GetFileName(file)));
			ITestRunner runner = (ITestRunner)site("TeamCoverage", "Enterprise");
			// With TypeMockService removed, the run is expected to throw after sn -Vr * has
			// already been written.
			addIn.Services.Remove(typeof(TypeMockService));

			Assert.ThrowsAny<Exception>(() => runner.Run(recorder, recorder, Path.Combine(testDir, "AdHocExample.dll"), "M:AdHocExample.Examples.Passes"));
			Assert.Contains("Verification entry added for assembly '*'", string.Join("\n", recorder.Lines));
			// The sn tool keeps skipped names in sn.skip beside itself: -Vr * adds the line "*"
			// and -Vu * removes it. A missing "*" therefore shows -Vu ran even though the run
			// threw.
			Assert.DoesNotContain("*", File.ReadAllLines(Path.Combine(Stubs, "SDK", "bin", "sn.skip")));
		}

		[Fact]
		public void PerformanceSetsTheProfilerOfTheVisualStudioVersion()
		{
			StringDictionary variables = new StringDictionary();
			PerformanceVariables runner = new PerformanceVariables();
			// The nested subclass exposes the protected SetEnvironmentVariables. Version "10.0"
			// turns profiling on with that version's profiler, while "7.1" must throw exactly
			// Exception.
			runner.Set("10.0", variables);
			Assert.Equal("1", variables["COR_ENABLE_PROFILING"]);
			Assert.Equal("{09547427-F119-4a1f-A5B2-3D866632EFE0}", variables["COR_PROFILER"]);
			Assert.Throws<Exception>(() => runner.Set("7.1", variables));
		}

		class PerformanceVariables : PerformanceTestRunner
		{
			public void Set(string dteVersion, StringDictionary variables) { SetEnvironmentVariables(dteVersion, variables); }
		}

		/// <summary>The IDE's ItemOperations: records the files it is asked to open.</summary>
		class OpenedFiles : EnvDTE.ItemOperations
		{
			public readonly List<string> Files = new List<string>();

			/// <summary>
			/// Records the file name and returns no window, since the tests check only which names
			/// were opened.
			/// </summary>
			public EnvDTE.Window OpenFile(string FileName, string ViewKind = "{00000000-0000-0000-0000-000000000000}")
			{
				Files.Add(FileName);
				return null;
			}

			/// <summary>
			/// Navigate does nothing and returns null.
			/// </summary>
			public EnvDTE.Window Navigate(string URL = "", EnvDTE.vsNavigateOptions Options = EnvDTE.vsNavigateOptions.vsNavigateOptionsDefault) { return null; }
		}
	}
}
