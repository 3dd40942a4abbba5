/*
 * Checks which tests the MSTest UnitTestRunner picks from the Categories example: by namespace,
 * type or single method, none for an unmatched namespace or a test-free assembly, an error for
 * other members, and category filtering read from AppDomain data. Each case goes through run,
 * which asserts the returned TestRunState and hands back the Recorder for checks on names and
 * results.
 */
using System;
using System.Reflection;
using AlneRio.Framework;
using AlneRio.MSTestRunner;
using MSTestExample.Categories;
using Xunit;

namespace AlneRio.Tests.MSTest
{
	// Which tests the MSTest runner picks: by namespace, type, method, and the categories the options put in the AppDomain.
	[Collection("MSTest")]
	public class FilterTests
	{
		const string Name = "MSTestExample.Categories.Categorized.";
		static readonly Assembly assembly = typeof(Categorized).Assembly;

		/// <summary>
		/// Asserts the state itself, so a test that only checks the state can ignore the returned
		/// recorder.
		/// </summary>
		static Recorder run(Func<ITestListener, TestRunState> action, TestRunState expected)
		{
			Recorder recorder = new Recorder();
			Assert.Equal(expected, action(recorder));
			return recorder;
		}

		[Fact]
		public void NamespaceTypeAndMethodSelectTheirTests()
		{
			UnitTestRunner runner = new UnitTestRunner();
			// Listed in sorted order because Recorder.Names sorts, so the runner's own order is
			// not compared.
			string[] all = { Name + "Fast", Name + "None", Name + "Slow", Name + "SlowByProperty" };

			Assert.Equal(all, run(l => runner.RunNamespace(l, assembly, "MSTestExample.Categories"), TestRunState.Success).Names());
			Assert.Equal(all, run(l => runner.RunMember(l, assembly, typeof(Categorized)), TestRunState.Success).Names());
			Assert.Equal(new[] { Name + "Fast" }, run(l => runner.RunMember(l, assembly, typeof(Categorized).GetMethod("Fast")), TestRunState.Success).Names());
		}

		[Fact]
		public void NothingMatchedIsNoTests()
		{
			UnitTestRunner runner = new UnitTestRunner();

			// A partial namespace such as MSTestExample.Categ matches nothing and yields NoTests
			// rather than an error.
			run(l => runner.RunNamespace(l, assembly, "MSTestExample.Categ"), TestRunState.NoTests);
			// This test assembly holds no MSTest tests, so the whole-assembly run is NoTests too.
			run(l => runner.RunAssembly(l, typeof(FilterTests).Assembly), TestRunState.NoTests);
		}

		[Fact]
		public void OtherMembersAreAnError()
		{
			// A constructor is neither a type nor a method, so the run returns Error and records a
			// single warning line.
			Recorder recorder = run(l => new UnitTestRunner().RunMember(l, assembly, typeof(Categorized).GetConstructor(Type.EmptyTypes)), TestRunState.Error);

			Assert.StartsWith("Warning: Unsupported member type: ", Assert.Single(recorder.Lines));
		}

		[Fact]
		public void IncludedCategoriesRunAndTheOthersAreIgnored()
		{
			// Including Slow runs Slow and SlowByProperty; Fast and the uncategorized None still
			// get results, reported as ignored.
			Recorder recorder = runWithCategories(new[] { "Slow" }, null);

			Assert.Equal(TestState.Passed, recorder.Result(Name + "Slow").State);
			Assert.Equal(TestState.Passed, recorder.Result(Name + "SlowByProperty").State);
			Assert.Equal(TestState.Ignored, recorder.Result(Name + "Fast").State);
			Assert.Equal("Excluding test outside category 'Slow'.", recorder.Result(Name + "None").Message);
		}

		[Fact]
		public void ExcludedCategoriesAreIgnored()
		{
			Recorder recorder = runWithCategories(null, new[] { "Slow", "Other" });

			Assert.Equal(TestState.Passed, recorder.Result(Name + "Fast").State);
			Assert.Equal(TestState.Passed, recorder.Result(Name + "None").State);
			Assert.Equal(TestState.Ignored, recorder.Result(Name + "Slow").State);
			Assert.Equal("Excluding test in category 'Slow'.", recorder.Result(Name + "SlowByProperty").Message);
		}

		// The test process's options hand the categories to the runner as AppDomain data.
		static Recorder runWithCategories(string[] include, string[] exclude)
		{
			// This data is process-wide, so finally resets it and the MSTest collection keeps
			// these tests from running in parallel with the other MSTest classes.
			AppDomain.CurrentDomain.SetData("IncludeCategories", include);
			AppDomain.CurrentDomain.SetData("ExcludeCategories", exclude);
			try
			{
				return run(l => new UnitTestRunner().RunMember(l, assembly, typeof(Categorized)), TestRunState.Success);
			}
			finally
			{
				AppDomain.CurrentDomain.SetData("IncludeCategories", null);
				AppDomain.CurrentDomain.SetData("ExcludeCategories", null);
			}
		}
	}
}
