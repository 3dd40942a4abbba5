// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
using System;

namespace Microsoft.VisualStudio.TestTools.Common
{
	/// <summary>Base of everything an adapter reports to the result sink.</summary>
	public class TestMessage
	{
	}

	public enum TestOutcome
	{
		Error,
		Failed,
		Inconclusive,
		NotRunnable,
		Passed
	}

	/// <summary>The result of one test.</summary>
	public class TestResult : TestMessage
	{
		public ITestElement Test { get; set; }
		public TestOutcome Outcome { get; set; }
		public TimeSpan Duration { get; set; }
		public string ErrorMessage { get; set; }
		public string ErrorStackTrace { get; set; }
		public string StdOut { get; set; }
		public string StdErr { get; set; }
	}

	/// <summary>A result made of inner results (e.g. one per data row).</summary>
	public class TestResultAggregation : TestResult
	{
		public TestResult[] InnerResults { get; set; }
	}

	/// <summary>Output written during a run outside any one test.</summary>
	public class RunOutputTestResultMessage : TestMessage
	{
		public string StdOut { get; set; }
		public string StdErr { get; set; }
	}

	/// <summary>Implemented by results that carry extra, test-type specific information.</summary>
	public interface ITestResultExtension
	{
		object ExtensionResult { get; }
	}
}
