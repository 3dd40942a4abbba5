/*
 * Runs the MSTest example assembly out of process through the Client runner that
 * TestRunnersService builds, and checks the summaries and lines a RunRecorder collects. The
 * constructor registers the MSTest runner key and saves the current category options; Dispose
 * disposes the container, writes those options back and deletes the key. Tests pick a method (M:),
 * a type (T:) or, with null, the whole assembly, and the category tests change the stored options
 * first to show the remote runner follows them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AlneRio.Configuration;
using AlneRio.Options;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.Tests.Run;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;
using DTE = EnvDTE.DTE;
using Project = EnvDTE.Project;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests.MSTest
{
	/// <summary>
	/// Run Test(s) on MSTest tests out of process: ClientTestRunner as TestRunnersService creates it, with AlneRio.MSTestRunner's runner
	/// registered for Microsoft.VisualStudio.QualityTools.UnitTestFramework as setup/register-runners.csx writes it, and
	/// the General options' categories in the registry as the options page stores them.
	/// </summary>
	[Collection("MSTest")]
	public class OutOfProcessTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Two levels up from the test binaries to the example project's bin folder, which is also
		/// where the deployment test looks for a leftover file.
		/// </summary>
		static readonly string Example = Path.GetFullPath(Path.Combine(Bin, "..", "..", "MSTestExample", "bin", "MSTestExample.dll"));
		const string MSTestKey = AlneRioConfiguration.RegistryName + @"\AlneRio.Tests MSTest";
		const string Outcomes = "MSTestExample.Outcomes.";
		const string Categorized = "MSTestExample.Categories.Categorized.";

		readonly AddInContainer addIn = new AddInContainer();
		readonly ITestRunner runner;
		readonly RunRecorder recorder = new RunRecorder();
		readonly OptionPageProperties options = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
		/// <summary>
		/// Kept so Dispose can write them back, because the options live in the user's registry and
		/// outlast the test.
		/// </summary>
		readonly string categories;
		readonly string categoriesFilter;

		public OutOfProcessTests()
		{
			AddInContainer.RegisterMSTestRunner(MSTestKey);
			categories = options.Categories;
			categoriesFilter = options.CategoriesFilter;

			// DTE and project are built by Automation.Of from tables of property values: version
			// 9.0, and a project named MSTestExample that belongs to this DTE.
			DTE dte = Automation.Of<DTE>(new Dictionary<string, object> { { "get_Version", "9.0" } });
			Project project = Automation.Of<Project>(new Dictionary<string, object> { { "get_DTE", dte }, { "get_Name", "MSTestExample" } });
			// The XML declares a runner named Client from AlneRio.dll's ClientTestRunner type,
			// which GetTestRunner then finds by that name.
			TestRunnersService testRunners = addIn.AddRunServices(dte, "<testRunner name='Client' assemblyFile='" + Path.Combine(Bin, "AlneRio.dll") + "' typeName='AlneRio.TestRunner.ClientTestRunner' />");

			// Setting CurrentProject through IProjectTestRunner ties each run to the project built
			// above.
			runner = testRunners.GetTestRunner("Client");
			((IProjectTestRunner)runner).CurrentProject = project;
		}

		public void Dispose()
		{
			addIn.Dispose();
			options.Categories = categories;
			options.CategoriesFilter = categoriesFilter;
			Registry.CurrentUser.DeleteSubKeyTree(MSTestKey);
		}

		TestResultSummary summary(string name)
		{
			TestResultSummary found = recorder.Summaries.Find(s => s.Name == name);
			// On failure the message lists every recorded line, so a test that never ran shows
			// what the run printed instead.
			Assert.True(found != null, name + " not run:\n" + string.Join("\n", recorder.Lines));
			return found;
		}

		[Fact]
		public void RunsAnMSTestMethodOutOfProcess()
		{
			// The prefix picks the scope: M: a method, T: a type; null runs the whole assembly.
			TestRunResult result = runner.Run(recorder, recorder, Example, "M:MSTestExample.Outcomes.Passes");

			Assert.True(result.IsExecuted && result.IsSuccess && !result.IsFailure, string.Join("\n", recorder.Lines));
			Assert.Equal("MSTest", result.TestRunner);
			Assert.Equal(1, result.TotalTests);
			TestResultSummary passed = Assert.Single(recorder.Summaries);
			Assert.True(passed.IsExecuted && passed.IsSuccess);
			Assert.Equal("MSTest", passed.TestRunner);
			// The test's stdout and stderr cross the process boundary and come back as OUTPUT and
			// ERROR lines.
			Assert.Contains("OUTPUT: out of Passes", recorder.Lines);
			Assert.Contains("ERROR: err of Passes", recorder.Lines);
		}

		[Fact]
		public void RunsAnMSTestClassOutOfProcess()
		{
			TestRunResult result = runner.Run(recorder, recorder, Example, "T:MSTestExample.Outcomes");

			Assert.True(result.IsExecuted && result.IsFailure, string.Join("\n", recorder.Lines));
			Assert.Equal(9, result.TotalTests);
			Assert.Equal(9, recorder.Summaries.Count);
			// The ninth summary carries the run total of 9, one per Outcomes test.
			Assert.Equal(9, recorder.Summaries[8].TotalTests);
			Assert.True(summary(Outcomes + "Fails").IsFailure);
			Assert.Contains("Assert.AreEqual failed", summary(Outcomes + "Fails").Message);
			Assert.True(summary(Outcomes + "ThrowsExpected").IsSuccess);
			TestResultSummary ignored = summary(Outcomes + "Ignored");
			// An ignored test is neither executed, failed nor successful; only its message tells
			// why.
			Assert.False(ignored.IsExecuted || ignored.IsFailure || ignored.IsSuccess);
			Assert.Equal("Ignoring test.", ignored.Message);
		}

		[Fact]
		public void RunsAnMSTestAssemblyOutOfProcess()
		{
			TestRunResult result = runner.Run(recorder, recorder, Example, null);

			Assert.True(result.IsExecuted && result.IsFailure, string.Join("\n", recorder.Lines));
			Assert.True(summary("MSTestExample.Data.Rows.Adds(0)").IsSuccess);
			Assert.True(summary("MSTestExample.Inheritance.DerivedTests.Inherited").IsSuccess);
			Assert.True(summary(Categorized + "Fast").IsSuccess);
			// The total counts every summary, data rows included, so the two must match.
			Assert.Equal(recorder.Summaries.Count, result.TotalTests);
		}

		[Fact]
		public void DeploymentItemsBesideTheRunConfigurationAreDeployedForTheRun()
		{
			string deployed = Path.Combine(Path.GetDirectoryName(Example), "Deployed.txt");

			TestRunResult result = runner.Run(recorder, recorder, Example, "T:MSTestExample.Deployment.Deployed");

			Assert.True(result.IsExecuted && result.IsSuccess, string.Join("\n", recorder.Lines));
			Assert.Contains("OUTPUT: Deployed.txt was deployed.", recorder.Lines);
			Assert.DoesNotContain(recorder.Lines, l => l.StartsWith("WARNING: "));
			// The file was available to the run but is not left beside the example assembly
			// afterwards.
			Assert.False(File.Exists(deployed));
		}

		[Fact]
		public void ExcludedCategoriesOfTheOptionsAreIgnored()
		{
			// Comma and space separated, as the options page stores it; exclude lets Fast and None
			// run.
			options.Categories = "Slow, Other";
			options.CategoriesFilter = "exclude";

			TestRunResult result = runner.Run(recorder, recorder, Example, "T:MSTestExample.Categories.Categorized");

			Assert.True(result.IsExecuted && result.IsSuccess, string.Join("\n", recorder.Lines));
			Assert.True(summary(Categorized + "Fast").IsSuccess);
			Assert.True(summary(Categorized + "None").IsSuccess);
			Assert.False(summary(Categorized + "Slow").IsExecuted);
			Assert.Equal("Excluding test in category 'Slow'.", summary(Categorized + "SlowByProperty").Message);
		}

		[Fact]
		public void OnlyIncludedCategoriesOfTheOptionsRun()
		{
			options.Categories = "Fast";
			options.CategoriesFilter = "include";

			runner.Run(recorder, recorder, Example, "T:MSTestExample.Categories.Categorized");

			Assert.True(summary(Categorized + "Fast").IsSuccess, string.Join("\n", recorder.Lines));
			Assert.Equal("Excluding test outside category 'Fast'.", summary(Categorized + "None").Message);
			Assert.False(summary(Categorized + "Slow").IsExecuted);
		}

		[Fact]
		public void CategoriesAreNotFilteredWithoutAFilterChoice()
		{
			options.Categories = "Fast";
			// With no filter choice the stored categories are not applied, so Slow runs as well.
			options.CategoriesFilter = null;

			runner.Run(recorder, recorder, Example, "T:MSTestExample.Categories.Categorized");

			Assert.True(summary(Categorized + "Slow").IsSuccess, string.Join("\n", recorder.Lines));
			Assert.True(summary(Categorized + "None").IsSuccess);
		}
	}
}
