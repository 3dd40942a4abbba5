/*
 * These tests check the one-line text form of a test result summary in both directions, for values
 * holding equals signs, ampersands and newlines. The proxy application's separate copy of the
 * format is loaded by reflection and checked against itself. A line written by that copy is also
 * parsed by the runner's FromLine, and a line that isn't a summary parses to null.
 */
using System;
using System.IO;
using System.Reflection;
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
			// The stack trace spans two lines, yet the whole summary must fit on one, since the
			// reader treats each line of the stream as a record.
			summary.StackTrace = "at A" + Environment.NewLine + "at B";
			summary.TestRunner = "Ad hoc";

			string line = TestResultSummaryUtilities.ToLine(summary);
			Assert.DoesNotContain(Environment.NewLine, line);
			TestResultSummary read = TestResultSummaryUtilities.FromLine(line);
			// IsSuccess comes back false because it was never set.
			Assert.Equal(new object[] { "M:A.B", true, true, false, "x == y && z", summary.StackTrace, "Ad hoc" },
				new object[] { read.Name, read.IsExecuted, read.IsFailure, read.IsSuccess, read.Message, read.StackTrace, read.TestRunner });
		}

		[Fact]
		public void NameAndTestRunnerWithAmpersandsRoundTrip()
		{
			TestResultSummary summary = new TestResultSummary();
			summary.Name = "M:A.Add&Subtract";
			summary.IsExecuted = true;
			summary.IsSuccess = true;
			// Only Name and TestRunner carry ampersands here, so the separator must not split
			// them.
			summary.TestRunner = "Ad hoc & co";

			TestResultSummary read = TestResultSummaryUtilities.FromLine(TestResultSummaryUtilities.ToLine(summary));
			Assert.Equal(new object[] { "M:A.Add&Subtract", true, "Ad hoc & co" }, new object[] { read.Name, read.IsSuccess, read.TestRunner });
		}

		/// <summary>The proxy application's copy of the line format (it writes the lines that the runner reads).</summary>
		[Fact]
		public void ProxyLineRoundTripsEqualsAndAmpersands()
		{
			// The proxy application's assembly lies beside SilverlightExecute.exe, not beside the
			// test assembly.
			string proxyApplicationFile = Path.Combine(Path.GetDirectoryName(Programs.ExecuteExe), "SilverlightExecute.ProxyApplication.dll");
			// The type has the same name as the runner's but lives in the proxy assembly, so it is
			// reached by reflection rather than through the reference.
			Type utilities = Assembly.LoadFrom(proxyApplicationFile).GetType("SilverlightExecute.TestRunner.TestResultSummaryUtilities", true);
			// The proxy copy has its own TestResultSummary type, whose values are set as public
			// fields.
			object summary = Activator.CreateInstance(utilities.Assembly.GetType("AlneRio.TestRunner.Framework.TestResultSummary", true));
			// field reads a public field by name from whichever summary type it is given.
			Func<object, string, object> field = (o, name) => o.GetType().GetField(name).GetValue(o);
			summary.GetType().GetField("Name").SetValue(summary, "M:A.Add&Subtract");
			summary.GetType().GetField("IsFailure").SetValue(summary, true);
			summary.GetType().GetField("Message").SetValue(summary, "x == y && z");
			summary.GetType().GetField("TestRunner").SetValue(summary, "Ad hoc");

			string line = (string)utilities.GetMethod("ToLine").Invoke(null, new[] { summary });
			object read = utilities.GetMethod("FromLine").Invoke(null, new object[] { line });
			Assert.Equal(new object[] { "M:A.Add&Subtract", true, "x == y && z", "Ad hoc" },
				new[] { field(read, "Name"), field(read, "IsFailure"), field(read, "Message"), field(read, "TestRunner") });
			// The runner's parser must read the proxy's line the same way, since one program
			// writes the lines and the other reads them.
			TestResultSummary runnerRead = TestResultSummaryUtilities.FromLine(line);
			Assert.Equal(new object[] { "M:A.Add&Subtract", true, "x == y && z", "Ad hoc" },
				new object[] { runnerRead.Name, runnerRead.IsFailure, runnerRead.Message, runnerRead.TestRunner });
		}

		[Fact]
		public void OtherLinesAreNoSummary()
		{
			// Text that doesn't start as a summary line gives null.
			Assert.Null(TestResultSummaryUtilities.FromLine("System.Exception: boom"));
		}
	}
}
