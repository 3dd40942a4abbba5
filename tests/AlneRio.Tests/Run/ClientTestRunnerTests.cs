/*
 * Builds, without a real IDE, what the client runner needs: a registered ad-hoc runner, a project
 * whose only reference is AlneRio.Framework.dll, and a container serving process, CPU and mocking
 * services plus a runner service made from one testRunner element. The constructor wires these in
 * order: the runner is looked up only once the services exist, then given the project. Dispose
 * removes the container, the custom-runner registration and the registry key. The tests run two
 * example assemblies out of process and check results, summaries and trace lines gathered by one
 * recorder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Xml;
using AlneRio.Configuration;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;
using DTE = EnvDTE.DTE;
using Project = EnvDTE.Project;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Run
{
	/// <summary>
	/// Run Test(s) out of process: ClientTestRunner created and sited as TestRunnersService does, with the ad-hoc runner
	/// registered as an installer would and the custom runner by the .tdnet beside AlneRio.Framework.dll.
	/// </summary>
	public class ClientTestRunnerTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Both example assemblies are located two folders above the test output folder.
		/// </summary>
		static readonly string AdHocExample = Path.GetFullPath(Path.Combine(Bin, "..", "..", "AdHocExample", "bin", "AdHocExample.dll"));
		static readonly string CustomExample = Path.GetFullPath(Path.Combine(Bin, "..", "..", "CustomRunnerExample", "bin", "CustomRunnerExample.dll"));
		/// <summary>
		/// A key under the add-in's registry root; Dispose deletes its whole subtree.
		/// </summary>
		const string AdHocKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests Ad hoc";

		readonly AddInContainer addIn = new AddInContainer();
		readonly AutoRegisterFrameworks customRunner;
		readonly ITestRunner runner;
		readonly RunRecorder recorder = new RunRecorder();

		public ClientTestRunnerTests()
		{
			AddInContainer.RegisterAdHocRunner(AdHocKey);

			// Automation.Of gives proxies that answer only the listed calls, here just the DTE's
			// version.
			DTE dte = Automation.Of<DTE>(new Dictionary<string, object> { { "get_Version", "9.0" } });
			var reference = Automation.Of<VSLangProj.Reference>(new Dictionary<string, object> {
				{ "get_Path", Path.Combine(Bin, "AlneRio.Framework.dll") },
				{ "get_Name", "AlneRio.Framework" }, { "get_Version", "0.0.0.0" } });
			// Enumerating the references yields only the framework reference, which
			// AutoRegisterFrameworks reads on construction.
			var references = Automation.Of<VSLangProj.References>(new Dictionary<string, object> { { "GetEnumerator", new[] { reference }.GetEnumerator() } });
			var vsProject = Automation.Of<VSLangProj.VSProject>(new Dictionary<string, object> { { "get_References", references } });
			Project project = Automation.Of<Project>(new Dictionary<string, object> { { "get_DTE", dte }, { "get_Object", vsProject }, { "get_Name", "Example" } });
			customRunner = new AutoRegisterFrameworks(project);

			// The element registers ClientTestRunner from AlneRio.dll under the name "Client", the
			// name GetTestRunner looks up next.
			TestRunnersService testRunners = addIn.AddRunServices(dte, "<testRunner name='Client' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.ClientTestRunner' />");

			runner = testRunners.GetTestRunner("Client");
			((IProjectTestRunner)runner).CurrentProject = project;
		}

		public void Dispose()
		{
			addIn.Dispose();
			customRunner.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(AdHocKey);
		}

		[Fact]
		public void RunsAdHocMethodsOutOfProcess()
		{
			// The recorder is both test listener and trace listener; the failing run goes first so
			// its summary is Summaries[0].
			TestRunResult failed = runner.Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Fails");
			TestRunResult passed = runner.Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Passes");

			Assert.True(failed.IsExecuted && failed.IsFailure && !failed.IsSuccess, string.Join("\n", recorder.Lines));
			Assert.True(passed.IsExecuted && passed.IsSuccess && !passed.IsFailure, string.Join("\n", recorder.Lines));
			Assert.Equal(2, recorder.Summaries.Count);
			TestResultSummary failure = recorder.Summaries[0];
			Assert.True(failure.IsExecuted && failure.IsFailure);
			Assert.Equal("Fails as expected.", failure.Message);
			// The stack trace must name the method and include source file information.
			Assert.Contains("Examples.Fails", failure.StackTrace);
			Assert.Contains("Examples.cs:", failure.StackTrace);
			Assert.Equal("Ad hoc", failure.TestRunner);
			Assert.True(recorder.Summaries[1].IsSuccess);
			Assert.Contains("OUTPUT: Passes writes to the console.", recorder.Lines);
		}

		[Fact]
		public void RunsAnAssemblyThroughItsCustomRunner()
		{
			// A null cref runs the whole assembly; the custom runner reports both facts in
			// declaration order, the second failing.
			TestRunResult result = runner.Run(recorder, recorder, CustomExample, null);

			Assert.True(result.IsExecuted && result.IsFailure, string.Join("\n", recorder.Lines));
			Assert.Equal(2, result.TotalTests);
			Assert.Equal(new[] { "CustomRunnerExample.Facts.OneFact", "CustomRunnerExample.Facts.TwoFact" }, recorder.Summaries.ConvertAll(s => s.Name).ToArray());
			Assert.True(recorder.Summaries[0].IsSuccess);
			Assert.Equal("TwoFact fails.", recorder.Summaries[1].Message);
		}

		[Fact]
		public void FallsBackToTheNextRunnerWhenOneFindsNoTests()
		{
			// Helper holds no test the custom runner knows, so the run falls through to the ad-hoc
			// runner, which reports success.
			TestRunResult result = runner.Run(recorder, recorder, CustomExample, "M:CustomRunnerExample.Facts.Helper");

			Assert.True(result.IsExecuted && result.IsSuccess, string.Join("\n", recorder.Lines));
			Assert.Equal("Ad hoc", result.TestRunner);
		}

		[Fact]
		public void ReportsAClassWithoutTests()
		{
			// A type with neither tests nor Main is not executed, yields no summary and leaves an
			// ERROR trace line.
			TestRunResult result = runner.Run(recorder, recorder, AdHocExample, "T:AdHocExample.NoTests");

			Assert.False(result.IsExecuted);
			Assert.Empty(recorder.Summaries);
			Assert.Contains("ERROR: The target type doesn't contain tests from a known test framework or a 'Main' method.", recorder.Lines);
		}

		[Fact]
		public void AbortStopsALongTest()
		{
			TestRunResult result = null;
			// Run blocks, so it goes on its own thread; after 3 s Abort must let it end within 20
			// s.
			System.Threading.Thread run = new System.Threading.Thread(() => result = runner.Run(recorder, recorder, AdHocExample, "M:AdHocExample.Examples.Sleeps"));
			run.Start();
			System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));
			runner.Abort();

			Assert.True(run.Join(TimeSpan.FromSeconds(20)));
		}

		[Fact]
		public void ARunnerForEveryAssemblyReadsBackAsWritten()
		{
			const string key = @"SOFTWARE\AlneRio.Tests TestRunnerInfo";
			try
			{
				using (RegistryKey runnerKey = Registry.CurrentUser.CreateSubKey(key))
				{
					// Written with a null target framework and TargetResolution.None, then read
					// back by name to check both survive.
					TestRunnerInfo.Write(runnerKey, new TestRunnerInfo("Ad hoc", Path.Combine(Bin, "AlneRio.AdHoc.dll"), "AlneRio.AdHoc.TestRunner.AdHocTestRunner", TestRunnerType.Resident, null, TargetResolution.None, 100));
					TestRunnerInfo read = TestRunnerInfo.Create(runnerKey, "Ad hoc");

					Assert.Null(read.TargetFramework);
					Assert.Equal(TargetResolution.None, read.TargetResolution);
				}
			}
			finally
			{
				// Removed in finally whether the assertions pass or not.
				Registry.CurrentUser.DeleteSubKeyTree(key);
			}
		}

		[Theory]
		[InlineData("GetFullTcpChannel")]
		[InlineData("GetFullHttpChannel")]
		public void TheRemotingChannelsListenOnTheLoopbackAddressOnly(string channelMethod)
		{
			Type channelUtils = typeof(ClientTestRunner).Assembly.GetType("TortaTec.Remoting.ChannelUtils", true);
			// An empty name and port 0 let the system assign the port, read back from the
			// channel's URL.
			IDictionary properties = new Hashtable { { "name", "" }, { "port", 0 } };
			IChannelReceiver channel = (IChannelReceiver)channelUtils.GetMethod(channelMethod, new[] { typeof(IDictionary) }).Invoke(null, new object[] { properties });
			try
			{
				// The kernel's table of listening sockets: the channel's port is bound to 127.0.0.1 alone.
				int port = new Uri(channel.GetUrlsForUri("AlneRio.Tests")[0]).Port;
				string[] listening = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists).SelectMany(File.ReadAllLines)
					.Select(line => line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries))
					.Where(fields => fields[1].EndsWith(":" + port.ToString("X4")) && fields[3] == "0A")
					.Select(fields => fields[1]).ToArray();
				// Exactly one listening entry, on loopback; a bind to every address would show
				// 00000000 instead.
				Assert.Equal(new[] { "0100007F:" + port.ToString("X4") }, listening);
			}
			finally
			{
				// Runs even when the assertion throws, so the port is released.
				channel.StopListening(null);
			}
		}
	}
}
