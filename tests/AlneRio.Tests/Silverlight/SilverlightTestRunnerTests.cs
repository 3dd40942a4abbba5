/*
 * These tests check SilverlightTestRunner in two ways: a full run against an assembly path that
 * doesn't exist, and its nested ErrorReader, reached by reflection and fed from an in-memory
 * stream. One Listener serves as both the test listener and the trace listener, recording finished
 * summaries and traced lines so the assertions can inspect them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using AlneRio.TestRunner.Framework;
using SilverlightExecute.TestRunner;
using Xunit;

namespace AlneRio.Tests.Silverlight
{
	public class SilverlightTestRunnerTests
	{
		/// <summary>
		/// The lists are changed under a lock on the listener, since the reader can add to them
		/// while it runs. The category-less Write overloads throw, so any use of them fails the
		/// test.
		/// </summary>
		private class Listener : ITestListener, ITraceListener
		{
			public readonly List<TestResultSummary> Finished = new List<TestResultSummary>();
			public readonly List<string> Lines = new List<string>();

			public void TestFinished(TestResultSummary summary) { lock (this) Finished.Add(summary); }
			public void Write(string text) { throw new NotSupportedException(); }
			public void WriteLine(string text) { lock (this) Lines.Add(text); }
			public void Write(string text, string category) { throw new NotSupportedException(); }
			public void WriteLine(string text, string category) { lock (this) Lines.Add(category + ": " + text); }
		}

		[Fact]
		public void RunStartsItsProgramAndReportsItsOutputAndExitCode()
		{
			Listener listener = new Listener();
			// The path doesn't exist, so the program ends with one of the two errors below,
			// whichever it reaches first.
			TestRunResult result = new SilverlightTestRunner().Run(listener, listener, "/nonexistent/Tests.dll", "M:A.B");
			// Without the plug-in registered in the machine's registry the program stops at the version, with it at the file.
			Assert.Contains(listener.Lines[0], new[] { "Couldn't find Silverlight version", "Couldn't find file '/nonexistent/Tests.dll'" });
			Assert.Empty(listener.Finished);
			Assert.True(result.IsExecuted && result.IsFailure && !result.IsSuccess);
			// A failed start still counts as one executed, failed test, reported under the
			// runner's full type name.
			Assert.Equal(new object[] { "SilverlightExecute.TestRunner.SilverlightTestRunner", 1 }, new object[] { result.TestRunner, result.TotalTests });
		}

		[Fact]
		public void ErrorReaderTurnsSummaryLinesIntoResultsAndTracesTheRest()
		{
			Listener listener = new Listener();
			// The first line is a summary with Message=boom; the second is plain error text.
			string text = "TestResultSummary?Name=M:A.B&IsSuccess=False&IsFailure=True&IsExecuted=True&TestRunner=Ad hoc&Message=boom\n"
				+ "System.Exception: other\n";
			StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
			Type errorReaderType = typeof(SilverlightTestRunner).GetNestedType("ErrorReader", BindingFlags.NonPublic);
			// The reader takes the stream, then the listener twice: once for results and once for
			// traces.
			object errorReader = Activator.CreateInstance(errorReaderType, reader, listener, listener);
			errorReaderType.GetMethod("Start").Invoke(errorReader, null);
			// Join waits until the reader has consumed the stream, so both lists are complete
			// before they are checked.
			errorReaderType.GetMethod("Join").Invoke(errorReader, null);

			TestResultSummary summary = Assert.Single(listener.Finished);
			Assert.Equal(new object[] { "M:A.B", true, "boom" }, new object[] { summary.Name, summary.IsFailure, summary.Message });
			// A line that isn't a summary is traced with the category Error, giving "Error: " +
			// text.
			Assert.Equal(new[] { "Error: System.Exception: other" }, listener.Lines);
		}
	}
}
