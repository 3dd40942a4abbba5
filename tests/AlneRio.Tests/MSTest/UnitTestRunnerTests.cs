/*
 * Exercises the in-process MSTest runners on the MSTestExample assembly: how outcomes map to test
 * states, how errors, ignores, expected exceptions, data rows, lifecycle methods and inherited
 * tests are reported, and that TipUnitTestRunner finds the same tests as UnitTestRunner. Every
 * case goes through run, which defaults to UnitTestRunner, asserts the TestRunState and returns
 * the Recorder whose ordered lines and results the test inspects.
 */
using System;
using System.Reflection;
using AlneRio.Framework;
using AlneRio.MSTestRunner;
using MSTestExample;
using Xunit;

namespace AlneRio.Tests.MSTest
{
	// AlneRio.MSTestRunner's runners on tests written with MSTest's attributes (tests/MSTestExample), run through MSTest's engine.
	[Collection("MSTest")]
	public class UnitTestRunnerTests
	{
		const string Outcomes = "MSTestExample.Outcomes.";
		static readonly Assembly assembly = typeof(Outcomes).Assembly;

		/// <summary>
		/// The optional runner lets the same lambda run against UnitTestRunner or, in the last
		/// test, TipUnitTestRunner.
		/// </summary>
		static Recorder run(Func<ITestRunner, ITestListener, TestRunState> action, TestRunState expected, ITestRunner runner = null)
		{
			Recorder recorder = new Recorder();
			Assert.Equal(expected, action(runner ?? new UnitTestRunner(), recorder));
			return recorder;
		}

		[Fact]
		public void OutcomesMapToTestStatesAndAFailureFailsTheRun()
		{
			// One failing test is enough to make the whole run Failure.
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, typeof(Outcomes)), TestRunState.Failure);

			Assert.Equal(TestState.Passed, recorder.Result(Outcomes + "Passes").State);
			Assert.Equal(TestState.Failed, recorder.Result(Outcomes + "Fails").State);
			Assert.Contains("Assert.AreEqual failed", recorder.Result(Outcomes + "Fails").Message);
			TestResult throws = recorder.Result(Outcomes + "Throws");
			Assert.Equal(TestState.Failed, throws.State);
			Assert.Contains("System.InvalidOperationException: boom", throws.Message);
			Assert.Contains("Throws", throws.StackTrace);
			// TotalTests is the run's count, 9 for Outcomes, and is already set on the first
			// result.
			Assert.Equal(9, recorder.Results[0].TotalTests);
		}

		[Fact]
		public void AnErrorFailsTheTestAndTheRun()
		{
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, typeof(MSTestExample.Errors.WrongSignature)), TestRunState.Failure);

			TestResult error = recorder.Result("MSTestExample.Errors.WrongSignature.TakesAnArgument");
			Assert.Equal(TestState.Failed, error.State);
			// A test whose signature cannot be run is reported as a failed test with a load
			// message; the run goes on.
			Assert.Contains("could not be loaded", error.Message);
		}

		[Fact]
		public void IgnoredInconclusiveAndUndeployableTestsAreIgnored()
		{
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, typeof(Outcomes)), TestRunState.Failure);

			Assert.Equal(TestState.Ignored, recorder.Result(Outcomes + "Ignored").State);
			Assert.Equal("Ignoring test.", recorder.Result(Outcomes + "Ignored").Message);
			Assert.Equal(TestState.Ignored, recorder.Result(Outcomes + "Inconclusive").State);
			Assert.Equal(TestState.Ignored, recorder.Result(Outcomes + "NeedsMissingFile").State);
			// A deployment item that cannot be found ignores the test, carrying MSTest's message,
			// instead of failing it.
			Assert.Equal("Deployment item issue. Could not find file 'Missing.txt'.", recorder.Result(Outcomes + "NeedsMissingFile").Message);
		}

		[Fact]
		public void ExpectedExceptionPassesOnlyWhenThatExceptionIsThrown()
		{
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, typeof(Outcomes)), TestRunState.Failure);

			Assert.Equal(TestState.Passed, recorder.Result(Outcomes + "ThrowsExpected").State);
			Assert.Equal(TestState.Failed, recorder.Result(Outcomes + "DoesNotThrowExpected").State);
			Assert.Contains("System.ArgumentException", recorder.Result(Outcomes + "DoesNotThrowExpected").Message);
			Assert.Equal(TestState.Failed, recorder.Result(Outcomes + "ThrowsOther").State);
		}

		[Fact]
		public void EachTestsStdoutAndStderrAreWrittenBeforeItFinishes()
		{
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, typeof(Outcomes).GetMethod("Passes")), TestRunState.Success);

			// Warnings are dropped because the runner also warns about a missing run
			// configuration; the rest must appear in this exact order, output before Finished.
			Assert.Equal(new[] { "Output: out of Passes", "Error: err of Passes", "Finished: " + Outcomes + "Passes" },
				recorder.Lines.FindAll(l => !l.StartsWith("Warning: ")));
		}

		[Fact]
		public void InitializeAndCleanupMethodsRunAroundEachTestAndTheClass()
		{
			const string name = "MSTestExample.Lifecycle.Lifecycle.";
			Recorder recorder = run((r, l) => r.RunNamespace(l, assembly, "MSTestExample.Lifecycle"), TestRunState.Failure);

			// Exact order: ClassInitialize once, then for each test TestInitialize, body,
			// TestCleanup seeing the outcome, Finished, and ClassCleanup last; Second writes
			// nothing before it fails.
			Assert.Equal(new[] {
				"Output: ClassInitialize",
				"Output: TestInitialize First", "Output: First in MSTestExample.Lifecycle.Lifecycle", "Output: TestCleanup Passed", "Finished: " + name + "First",
				"Output: TestInitialize Second", "Output: TestCleanup Failed", "Finished: " + name + "Second",
				"Output: ClassCleanup" }, recorder.Output());
			Assert.Equal("Assert.Fail failed. second fails", recorder.Result(name + "Second").Message);
		}

		[Fact]
		public void InheritedTestRunsInTheConcreteClassWithBaseInitializeFirst()
		{
			MethodInfo inherited = typeof(MSTestExample.Inheritance.BaseTests).GetMethod("Inherited");
			// The method comes from the base class, yet it runs and is named in DerivedTests, with
			// BaseInitialize before DerivedInitialize.
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, inherited), TestRunState.Success);

			Assert.Equal(new[] { "Output: BaseInitialize", "Output: DerivedInitialize", "Output: Inherited in DerivedTests",
				"Finished: MSTestExample.Inheritance.DerivedTests.Inherited" }, recorder.Output());
		}

		[Fact]
		public void EachDataRowIsATestOfItsOwn()
		{
			Recorder recorder = run((r, l) => r.RunMember(l, assembly, typeof(MSTestExample.Data.Rows)), TestRunState.Failure);

			// Each row gets its index in parentheses, so Adds(0) and Adds(1) are separate tests
			// with separate outcomes.
			Assert.Equal(new[] { "MSTestExample.Data.Rows.Adds(0)", "MSTestExample.Data.Rows.Adds(1)" }, recorder.Names());
			Assert.Equal(TestState.Passed, recorder.Result("MSTestExample.Data.Rows.Adds(0)").State);
			Assert.Equal(TestState.Failed, recorder.Result("MSTestExample.Data.Rows.Adds(1)").State);
			// TotalTests counts rows, 2 here, not the single method.
			Assert.Equal(2, recorder.Results[1].TotalTests);
		}

		[Fact]
		public void TipRunnerFindsAndRunsTheSameTests()
		{
			Recorder byReflection = run((r, l) => r.RunMember(l, assembly, typeof(Outcomes)), TestRunState.Failure);
			Recorder byTip = run((r, l) => r.RunMember(l, assembly, typeof(Outcomes)), TestRunState.Failure, new TipUnitTestRunner());

			// Names are compared sorted and states looked up by name, so the two runners may
			// report in different orders.
			Assert.Equal(byReflection.Names(), byTip.Names());
			foreach (TestResult result in byReflection.Results)
			{
				Assert.Equal(result.State, byTip.Result(result.Name).State);
			}
		}
	}
}
