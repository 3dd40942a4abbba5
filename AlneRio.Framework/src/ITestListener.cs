namespace AlneRio.Framework
{
	/// <summary>
	/// The generic interface that all test runners use for displaying results in the IDE.
	/// </summary>
	public interface ITestListener
	{
		/// <summary>
		/// Displays the specified output in the specified category in the IDE.
		/// </summary>
		/// <param name="text">The text to be displayed.</param>
		/// <param name="category">The category of output.</param>
		void WriteLine(string text, Category category);

		/// <summary>
		/// Displays a summary of the test result in the IDE.
		/// </summary>
		/// <remarks>Each test runner is free to decide how much of the information it displays.</remarks>
		void TestFinished(TestResult summary);

		void TestResultsUrl(string resultsUrl);
	}

	/// <summary>
	/// Describes the category of the output passed to ITestListener.WriteLine.
	/// </summary>
	public enum Category
	{
		/// <summary>
		/// A debug message.
		/// </summary>
		Debug,

		/// <summary>
		/// An informational message.
		/// </summary>
		Info,

		/// <summary>
		/// A warning message.
		/// </summary>
		Warning,

		/// <summary>
		/// An error message.
		/// </summary>
		Error,
		
		/// <summary>
		/// General output (e.g. trace output).
		/// </summary>
		Output
	}
}
