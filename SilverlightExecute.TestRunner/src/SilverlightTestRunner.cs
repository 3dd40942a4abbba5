/*
 * AlneRio.Net adapter that runs a test by starting this same assembly as a console process. It
 * reads the process output on two threads: standard output goes to the trace listener, and
 * standard error carries encoded test results plus other error text. The run counts as one test,
 * passing only when the process exits with 0.
 */
using System;
using AlneRio.TestRunner.Framework;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace SilverlightExecute.TestRunner
{
	public class SilverlightTestRunner : ITestRunner, IDynamicTestRunner
	{
		#region ITestRunner Members

		public void Abort()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			// CodeBase is a file URI; LocalPath turns it into the executable path that Main runs
			// from.
			string filePath = new Uri(GetType().Assembly.CodeBase).LocalPath;
			ProcessStartInfo processStartInfo = new ProcessStartInfo(filePath);
			processStartInfo.UseShellExecute = false;
			processStartInfo.CreateNoWindow = true;
			processStartInfo.RedirectStandardOutput = true;
			processStartInfo.RedirectStandardError = true;
			// Both arguments are quoted and any quotes inside the test path are escaped. For
			// example, a null test path becomes "" and the line reads "C:\t\A.dll" "".
			processStartInfo.Arguments = '"' + assemblyPath + '"' + " " + '"' + (testPath ?? string.Empty).Replace("\"", "\\\"") + '"';
			
			Process process = Process.Start(processStartInfo);
			
			// Each stream is drained on its own thread so that neither pipe fills up and blocks
			// the child while the other is being read.
			OutputReader outputReader = new OutputReader(process.StandardOutput, traceListener);
			outputReader.Start();
			
			ErrorReader errorReader = new ErrorReader(process.StandardError, testListener, traceListener);
			errorReader.Start();
			
			// Both readers finish only when the child closes its streams, so all output has been
			// delivered before the exit code is read.
			outputReader.Join();
			errorReader.Join();
			
			process.WaitForExit();
			int exitCode = process.ExitCode;
			process.Close();
			
			TestRunResult testRunResult = new TestRunResult();
			testRunResult.IsExecuted = true;
			if (exitCode == 0) {
				testRunResult.IsSuccess = true;
				testRunResult.IsFailure = false;
			} else {
				testRunResult.IsSuccess = false;
				testRunResult.IsFailure = true;
			}
			testRunResult.TestRunner = GetType().FullName;
			testRunResult.TotalTests = 1;
			return testRunResult;
		}

		#endregion

		#region IDynamicTestRunner Members

		public bool Available
		{
			get
			{
				// The runner is offered only when a runtime version can be found in the registry.
				return SilverlightRegistry.FindVersion() != null;
			}
		}

		#endregion

		/// <summary>
		/// Forwards each standard output line to the trace listener until the stream ends.
		/// </summary>
		private class OutputReader
		{
			private StreamReader streamReader;
			private ITraceListener traceListener;
			private Thread thread;

			public OutputReader(StreamReader streamReader, ITraceListener traceListener)
			{
				this.streamReader = streamReader;
				this.traceListener = traceListener;
				thread = new Thread(run);
			}

			public void Start()
			{
				thread.Start();
			}

			public void Join()
			{
				thread.Join();
			}

			private void run()
			{
				while (true) {
					string line = streamReader.ReadLine();
					if (line == null) break;
					traceListener.WriteLine(line);
				}
			}
		}

		/// <summary>
		/// Turns each standard error line that carries the encoded prefix into a reported test
		/// result and traces every other line under the "Error" category.
		/// </summary>
		private class ErrorReader
		{
			private StreamReader streamReader;
			private ITestListener testListener;
			private ITraceListener traceListener;
			private Thread thread;

			public ErrorReader(StreamReader streamReader, ITestListener testListener, ITraceListener traceListener)
			{
				this.streamReader = streamReader;
				this.testListener = testListener;
				this.traceListener = traceListener;
				thread = new Thread(run);
			}

			public void Start()
			{
				thread.Start();
			}

			public void Join()
			{
				thread.Join();
			}

			private void run()
			{
				while (true) {
					string line = streamReader.ReadLine();
					if (line == null) break;
					TestResultSummary testResultSummary = TestResultSummaryUtilities.FromLine(line);
					if (testResultSummary != null) {
						testListener.TestFinished(testResultSummary);
					} else {
						traceListener.WriteLine(line, "Error");
					}
				}
			}
		}
	}
}
