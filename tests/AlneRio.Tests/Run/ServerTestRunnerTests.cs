/*
 * Checks the server runner's static helpers directly: how a cref picks the assembly, namespace or
 * member run of a framework runner, and how framework states and categories map to the add-in's
 * result and trace types. Recorder keeps only its last call, so each case shows which of its three
 * methods was picked.
 */
using System;
using System.Reflection;
using AlneRio.Framework;
using AlneRio.TestRunner.Server;
using Xunit;

namespace AlneRio.Tests.Run
{
	/// <summary>The rules the test process's server joins the framework runners to the add-in with.</summary>
	public class ServerTestRunnerTests
	{
		/// <summary>
		/// Each method records its kind and argument and returns Success, so only the choice of
		/// method is under test.
		/// </summary>
		class Recorder : ITestRunner
		{
			public string Call;

			public TestRunState RunAssembly(ITestListener testListener, Assembly assembly) { Call = "assembly"; return TestRunState.Success; }
			public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns) { Call = "namespace " + ns; return TestRunState.Success; }
			public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member) { Call = "member " + member.Name; return TestRunState.Success; }
		}

		[Theory]
		[InlineData(null, "assembly")]
		[InlineData("N:AlneRio.Tests.Run", "namespace AlneRio.Tests.Run")]
		[InlineData("T:AlneRio.Tests.Run.ServerTestRunnerTests", "member ServerTestRunnerTests")]
		[InlineData("M:AlneRio.Tests.Run.ServerTestRunnerTests.CrefChoosesTheRun(System.String,System.String)", "member CrefChoosesTheRun")]
		public void CrefChoosesTheRun(string cref, string call)
		{
			Recorder runner = new Recorder();

			// A null cref runs the assembly, N: a namespace, and T: or M: the resolved member; the
			// T: case calls RunMember with the type itself, whose Name is ServerTestRunnerTests.
			ServerTestRunner.RunFramework(runner, null, typeof(ServerTestRunnerTests).Assembly, cref);

			Assert.Equal(call, runner.Call);
		}

		[Fact]
		public void AnUnknownCrefThrows()
		{
			// Neither the namespace nor the type exists in this assembly, so resolving the cref
			// throws before any run method is called.
			Assert.ThrowsAny<Exception>(() => ServerTestRunner.RunFramework(new Recorder(), null, typeof(ServerTestRunnerTests).Assembly, "M:AlneRio.Tests.Run.Nowhere.Nothing"));
		}

		/// <summary>
		/// Ignored counts as not executed, and as neither success nor failure.
		/// </summary>
		[Theory]
		[InlineData(TestState.Passed, true, true, false)]
		[InlineData(TestState.Failed, true, false, true)]
		[InlineData(TestState.Ignored, false, false, false)]
		public void TestStateMapsToTheSummary(TestState state, bool executed, bool success, bool failure)
		{
			TestResult result = new TestResult();
			result.Name = "T";
			result.State = state;
			result.Message = "m";
			result.TotalTests = 1;

			var summary = ServerTestRunner.ToTestResultSummary(result);

			Assert.Equal(new[] { executed, success, failure }, new[] { summary.IsExecuted, summary.IsSuccess, summary.IsFailure });
			Assert.Equal("m", summary.Message);
		}

		/// <summary>
		/// Error maps exactly like Failure; NoTests is reported as not executed.
		/// </summary>
		[Theory]
		[InlineData(TestRunState.Success, true, true, false)]
		[InlineData(TestRunState.Failure, true, false, true)]
		[InlineData(TestRunState.Error, true, false, true)]
		[InlineData(TestRunState.NoTests, false, false, false)]
		public void TestRunStateMapsToTheRunResult(TestRunState state, bool executed, bool success, bool failure)
		{
			var result = ServerTestRunner.ToTestRunResult(state, "R", 3);

			Assert.Equal(new[] { executed, success, failure }, new[] { result.IsExecuted, result.IsSuccess, result.IsFailure });
		}

		/// <summary>
		/// Each category maps to the upper-case name used as a trace prefix, such as "ERROR" in the
		/// client runner's lines.
		/// </summary>
		[Theory]
		[InlineData(Category.Info, "INFO")]
		[InlineData(Category.Warning, "WARNING")]
		[InlineData(Category.Error, "ERROR")]
		[InlineData(Category.Output, "OUTPUT")]
		[InlineData(Category.Debug, "DEBUG")]
		public void CategoryMapsToTheTraceCategory(Category category, string traceCategory)
		{
			Assert.Equal(traceCategory, ServerTestRunner.ToCategory(category));
		}
	}
}
