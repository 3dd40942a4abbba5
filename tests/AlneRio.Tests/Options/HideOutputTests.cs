/*
 * Loads the add-in into a scripted IDE and calls VSTestRunner.ExecuteSuite with a runner that only
 * writes one trace line, to see when the HideOutput option suppresses it. The constructor clears
 * the General option values through RegistryEntries, which restores them in Dispose. The tests set
 * HideOutput through the options dialog or directly, then look for the trace line in the IDE
 * output.
 */
using System;
using System.IO;
using AlneRio.Options;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Framework;
using AlneRio.Tests.Coverage;
using DevEnv;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.Options
{
	/// <summary>The HideOutput option on a run: VSTestRunner hides a run's trace output for a whole project, not for one test.</summary>
	public class HideOutputTests : IDisposable
	{
		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.HideOutput-" + Guid.NewGuid() + ".txt");
		private readonly RegistryEntries registry = new RegistryEntries();
		private readonly Shell shell;
		private readonly VSTestRunner vsTestRunner;

		public HideOutputTests()
		{
			// OK writes every value of the General page: each is put back afterwards.
			foreach (string name in new string[] { OptionPageProperties.HideOutputValueName, OptionPageProperties.CategoriesFilterValueName, OptionPageProperties.CategoriesValueName,
				OptionPageProperties.CacheProcessValueName, OptionPageProperties.ActivateOutputWindowValueName, OptionPageProperties.AnyCPU32BitValueName })
				registry.Set(Registry.CurrentUser, OptionPageProperties.OptionsRegistryRoot + @"\" + OptionPageProperties.GeneralCategory, name, null);
			Ide ide = new Ide(TextWriter.Synchronized(output));
			shell = new Shell(ide, setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
			// Taken from the loaded add-in's service provider, so runs use the instance the add-in
			// itself holds.
			vsTestRunner = (VSTestRunner) ((IServiceProvider) ide.AddIns[0].Object).GetService(typeof(VSTestRunner));
		}

		public void Dispose()
		{
			shell.Quit();
			File.Delete(setupState);
			registry.Dispose();
		}

		/// <summary>A framework runner whose test writes a line of trace output.</summary>
		private class TracingRunner : ITestRunner
		{
			public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
			{
				// The one line the tests look for, written to the trace listener, which is the
				// output the option governs.
				traceListener.WriteLine("trace output of the test");
				return new TestRunResult();
			}

			public void Abort() { }
		}

		private void run(string testPath)
		{
			// The assembly path is only passed through, since TracingRunner ignores it; a null
			// testPath is the whole-project case that hiding applies to.
			vsTestRunner.ExecuteSuite(new TracingRunner(), null, typeof(HideOutputTests).Assembly.Location, testPath, false);
		}

		[Fact]
		public void OkOnTheGeneralPage_ChangesWhatTheNextRunShows()
		{
			shell.Execute("options General");
			shell.Execute("option HideOutputCheckBox true");
			shell.Execute("ok");
			run(null);
			Assert.DoesNotContain("trace output of the test", output.ToString());

			shell.Execute("options General");
			shell.Execute("option HideOutputCheckBox false");
			shell.Execute("ok");
			run(null);
			Assert.Contains("trace output of the test", output.ToString());
		}

		[Fact]
		public void HiddenOutput_IsStillShownForOneTest()
		{
			new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot).HideOutput = true;

			// A single method's path counts as one test, so its output shows even with HideOutput
			// on.
			run("M:Example.CalculatorTests.AddsTwoNumbers");

			Assert.Contains("trace output of the test", output.ToString());
		}
	}
}
