using System;
using AlneRio.TestRunner.Framework;
using SilverlightExecute.TestRunner;
using Xunit;

namespace AlneRio.Tests.Silverlight
{
	public class TestResultSummaryLineTests
	{
		[Fact]
		public void LineRoundTripsAFailureWithNewLinesEqualsAndAmpersands()
		{
			TestResultSummary summary = new TestResultSummary();
			summary.Name = "M:A.B";
			summary.IsExecuted = true;
			summary.IsFailure = true;
			summary.Message = "x == y && z";
			summary.StackTrace = "at A" + Environment.NewLine + "at B";
			summary.TestRunner = "Ad hoc";

			string line = TestResultSummaryUtilities.ToLine(summary);
			Assert.DoesNotContain(Environment.NewLine, line);
			TestResultSummary read = TestResultSummaryUtilities.FromLine(line);
			Assert.Equal(new object[] { "M:A.B", true, true, false, "x == y && z", summary.StackTrace, "Ad hoc" },
				new object[] { read.Name, read.IsExecuted, read.IsFailure, read.IsSuccess, read.Message, read.StackTrace, read.TestRunner });
		}

		[Fact]
		public void OtherLinesAreNoSummary()
		{
			Assert.Null(TestResultSummaryUtilities.FromLine("System.Exception: boom"));
		}
	}
}
