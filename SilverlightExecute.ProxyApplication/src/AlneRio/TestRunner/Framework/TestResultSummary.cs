using System;

namespace AlneRio.TestRunner.Framework
{
	/// <summary>
	/// Summarizes the result of invoking a test.
	/// </summary>
	[Serializable]
	public class TestResultSummary
	{
		/// <summary>
		/// The name of the test. (case-sensitive)
		/// </summary>
		public string Name;

		/// <summary>
		/// A message - usually an exception message.
		/// </summary>
		public string Message;

		/// <summary>
		/// A stack trace or location within a file where a failure occured.
		/// </summary>
		public string StackTrace;

		/// <summary>
		/// The unit testing framework this summary originated from.
		/// </summary>
		public string TestRunner;

		/// <summary>
		/// True if the test was executed. (case-sensitive)
		/// </summary>
		public bool IsExecuted;

		/// <summary>
		/// True if the test was executed, and it failed. (case-sensitive)
		/// </summary>
		public bool IsFailure;

		/// <summary>
		/// True if the test was executed, and it was successful. (case-sensitive)
		/// </summary>
		public bool IsSuccess;

		/// <summary>
		/// The amount of time it took to execute a test.
		/// </summary>
		public TimeSpan TimeSpan;

		/// <summary>
		/// The total amount of tests declared (i.e. if the test class has 
		/// 2 [Test] attributes on 2 methods, this value is 2)
		/// </summary>
		public int TotalTests;
	}
}
