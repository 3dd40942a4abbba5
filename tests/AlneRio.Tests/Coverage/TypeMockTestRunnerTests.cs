/*
 * Exercises TypeMockTestRunner inside an AddInContainer whose DTE reports version 9.0. The
 * runner's availability follows an InstallDir registry value, and its out-of-process run and the
 * profiler environment follow a project's references. Each test starts with the current user's
 * InstallDir removed, and RegistryEntries puts every key it touched back on Dispose. Projects are
 * built with Automation.Of from dictionaries that map accessor names such as get_Name to the
 * values they return. The ad-hoc runner key is registered only by the test that runs the example,
 * and it is deleted on every Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using AlneRio.Configuration;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;
using AlneRio.Tests.Run;
using Microsoft.Win32;
using Xunit;
using DTE = EnvDTE.DTE;
using Project = EnvDTE.Project;

namespace AlneRio.Tests.Coverage
{
	/// <summary>
	/// Test With TypeMock: available once TypeMock's installer has written its InstallDir; runs the tests out of process
	/// with TypeMock's profiler on or off by the project's references.
	/// </summary>
	public class TypeMockTestRunnerTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// GetFullPath collapses the two ".." steps, giving AdHocExample/bin/AdHocExample.dll two
		/// folders above the test binaries.
		/// </summary>
		static readonly string AdHocExample = Path.GetFullPath(Path.Combine(Bin, "..", "..", "AdHocExample", "bin", "AdHocExample.dll"));
		/// <summary>
		/// A key of its own under the configuration's registry name, so Dispose can delete this
		/// tree without touching other runner registrations.
		/// </summary>
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests TypeMock Ad hoc";
		// The machine key a 32-bit installer writes, as TypeMockUtilities reads it.
		static readonly string MachineKey = (IntPtr.Size == 8 ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + @"TypeMock\TypeMock.NET";

		readonly AddInContainer addIn = new AddInContainer();
		readonly TypeMockTestRunner runner = new TypeMockTestRunner();
		readonly RegistryEntries registry = new RegistryEntries();
		readonly RunRecorder recorder = new RunRecorder();
		/// <summary>
		/// The same dte is registered as the container's DTE service and returned by every
		/// project's get_DTE.
		/// </summary>
		readonly DTE dte = Automation.Of<DTE>(new Dictionary<string, object> { { "get_Version", "9.0" } });

		public TypeMockTestRunnerTests()
		{
			addIn.Services[typeof(DTE)] = dte;
			addIn.Add(runner);
			// A null value deletes the current user's InstallDir, so runner.Available depends on
			// the machine registration unless a test writes it again. The previous value comes
			// back when registry is disposed.
			registry.Set(Registry.CurrentUser, @"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir", null);
		}

		public void Dispose()
		{
			addIn.Dispose();
			registry.Dispose();
			// Passing false means no exception is thrown when a test never registered the ad-hoc
			// key.
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey, false);
		}

		void installTypeMock()
		{
			// Set returns the same RegistryEntries, so the two machine values chain and are both
			// undone on Dispose. Writing to LocalMachine needs rights to that hive.
			registry.Set(Registry.LocalMachine, MachineKey, "InstallDir", Path.GetTempPath())
				.Set(Registry.LocalMachine, MachineKey, "CurrentVersion", "6.0.3");
		}

		/// <summary>A project whose references have these names and paths; without any, one that is no VSProject.</summary>
		Project project(params string[] namesAndPaths)
		{
			// With no references, Object stays null, so code asking the project for a VSProject
			// gets none.
			object vsProject = null;
			if (namesAndPaths.Length > 0)
			{
				List<VSLangProj.Reference> references = new List<VSLangProj.Reference>();
				// Arguments come in pairs: an even index is a name and the next is its path. For
				// example ("TypeMock", "") gives one reference named TypeMock with an empty path.
				for (int i = 0; i < namesAndPaths.Length; i += 2)
					references.Add(Automation.Of<VSLangProj.Reference>(new Dictionary<string, object> { { "get_Name", namesAndPaths[i] }, { "get_Path", namesAndPaths[i + 1] } }));
				vsProject = Automation.Of<VSLangProj.VSProject>(new Dictionary<string, object> {
					{ "get_References", Automation.Of<VSLangProj.References>(new Dictionary<string, object> { { "GetEnumerator", references.GetEnumerator() } }) } });
			}
			return Automation.Of<Project>(new Dictionary<string, object> { { "get_DTE", dte }, { "get_Object", vsProject }, { "get_Name", "AdHocExample" } });
		}

		[Fact]
		public void IsAvailableOnlyWhenTypeMockIsRegistered()
		{
			// The constructor cleared the current user's value, so the expected availability is
			// whatever the machine registration alone gives.
			bool machineRegistered = RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir") != null;
			Assert.Equal(machineRegistered, runner.Available);
			registry.Set(Registry.CurrentUser, @"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir", Path.GetTempPath());
			Assert.True(runner.Available);
		}

		[Fact]
		public void RunsTheTestsWithTheProfilerOnForAProjectThatReferencesTypeMock()
		{
			installTypeMock();
			AddInContainer.RegisterAdHocRunner(AdHocKey);
			// The runner under test is built from this testRunner element, not taken from the
			// runner field, so it goes through the configured creation path.
			ITestRunner typeMock = addIn.AddRunServices(dte, "<testRunner name='TypeMock' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.TypeMockTestRunner' />").GetTestRunner("TypeMock");
			((IProjectTestRunner)typeMock).CurrentProject = project("TypeMock", "");

			TestRunResult result = typeMock.Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.WritesTheProfilerSetting");

			// The recorder's lines become the failure message, showing the host's output when the
			// run fails.
			Assert.True(result.IsExecuted && result.IsSuccess, string.Join("\n", recorder.Lines));
			Assert.Contains("OUTPUT: COR_ENABLE_PROFILING=0x1 COR_PROFILER=" + TypeMockUtilities.TYPEMOCK_PROFILER, recorder.Lines);
		}

		[Fact]
		public void TurnsTheProfilerOnOrOffByTheProjectsReferences()
		{
			installTypeMock();
			// No dll is written at this path; only its sibling ".tmock" file exists, and the
			// finally block removes it.
			string marked = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Marked.dll");
			File.WriteAllText(marked + ".tmock", "");
			try
			{
				TypeMockService service = new TypeMockService();
				IWarningListener warnings = new TextWriterWarningListener(TextWriter.Null);
				// enabled starts with profiling on and returns the whole environment, while
				// fromNothing starts empty and returns only COR_ENABLE_PROFILING, or null if it
				// was never set.
				Func<Project, StringDictionary> enabled = p => {
					StringDictionary environment = new StringDictionary();
					environment["COR_PROFILER"] = TypeMockUtilities.TYPEMOCK_PROFILER;
					environment["COR_ENABLE_PROFILING"] = "0x1";
					service.DynamicallyDisable(environment, p, warnings);
					return environment;
				};
				Func<Project, string> fromNothing = p => {
					StringDictionary environment = new StringDictionary();
					service.DynamicallyDisable(environment, p, warnings);
					return environment["COR_ENABLE_PROFILING"];
				};

				// Worked cases: a reference named Typemock.ArrangeActAssert yields "0x1" from an
				// empty environment. A reference whose path has a .tmock sibling also yields
				// "0x1". References to Calculator alone turn an enabled environment to "0x0". A
				// project with no VSProject leaves an empty environment unset and an enabled one
				// at "0x1".
				Assert.Equal("0x1", fromNothing(project("Calculator", "", "Typemock.ArrangeActAssert", "")));
				Assert.Equal("0x1", fromNothing(project("Marked", marked)));
				Assert.Equal("0x0", enabled(project("Calculator", "/tmp/Calculator.dll"))["COR_ENABLE_PROFILING"]);
				Assert.Null(fromNothing(project()));
				Assert.Equal("0x1", enabled(project())["COR_ENABLE_PROFILING"]);
			}
			finally
			{
				File.Delete(marked + ".tmock");
			}
		}
	}
}
