using System;

namespace AlneRio.TestRunner.Framework
{
	/// <summary>
	/// A test runner of the add-in: runs the tests at testPath (a cref, or null for the whole assembly).
	/// </summary>
	public interface ITestRunner
	{
		TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath);

		void Abort();
	}

	/// <summary>
	/// Receives the result of each test.
	/// </summary>
	public interface ITestListener
	{
		void TestFinished(TestResultSummary summary);
	}

	/// <summary>
	/// Receives the text a run writes; category is "INFO", "WARNING", "ERROR" or "OUTPUT".
	/// </summary>
	public interface ITraceListener
	{
		void Write(string text);

		void WriteLine(string text);

		void Write(string text, string category);

		void WriteLine(string text, string category);
	}

	/// <summary>
	/// A test runner that is available only where what it needs is installed.
	/// </summary>
	public interface IDynamicTestRunner
	{
		bool Available { get; }
	}

	/// <summary>
	/// A test runner that is told when a run of one or more suites starts and finishes.
	/// </summary>
	public interface ITestRunnerListener
	{
		void RunStarted(object sender, EventArgs e);

		void RunFinnished(object sender, EventArgs e);
	}

	/// <summary>
	/// The meeting point where a test process hands its test runner to the add-in.
	/// </summary>
	public interface ITestRunnerManager
	{
		string GetUrl();

		void SetTestRunner(ITestRunner runner);

		ITestRunner GetTestRunner();

		ITestRunner WaitForTestRunner(TimeSpan span);
	}

	/// <summary>
	/// The outcome of a run.
	/// </summary>
	[Serializable]
	public class TestRunResult
	{
		public bool IsExecuted;
		public bool IsSuccess;
		public bool IsFailure;
		public string TestRunner;
		public int TotalTests;
	}
}
