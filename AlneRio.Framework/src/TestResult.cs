using System;
using System.Reflection;

namespace AlneRio.Framework
{
	/// <summary>
	/// The result of executing a test.
	/// </summary>
	/// <remarks>
	/// The fields Name, FixtureType, Method, Message, StackTrace should be set by
	/// the test runner (unless this is a TotalTests result).
	/// </remarks>
	[Serializable]
	public class TestResult 
	{
		/// <summary>
		/// The name of the test that was executed.
		/// </summary>
		/// <remarks>Usually this is something like FixtureType_Method or abbreviated forms thereof.</remarks>
		public string Name;

		/// <summary>
		/// The type of the test fixture.
		/// </summary>
		public Type FixtureType;

		/// <summary>
		/// The method of the test that was executed if the test was a method.
		/// </summary>
		/// <remarks>May or may not be null</remarks>
		public MemberInfo Method;

		/// <summary>
		/// The message from the exception that caused the test to fail.
		/// </summary>
		public string Message;

		/// <summary>
		/// The stack trace of the exception that caused the test to fail.
		/// </summary>
		public string StackTrace;

		/// <summary>
		/// The state of the test (i.e. Passed, Failed, Ignored).
		/// </summary>
		public TestState State;

		/// <summary>
		/// The time taken to execute the test.
		/// </summary>
		public TimeSpan  TimeSpan;

		/// <summary>
		/// If present, represents a summary of all of the other test results.
		/// </summary>
		public int TotalTests;

		/// <summary>
		/// The name of the test runner that executed the test (e.g. MBUnit).
		/// </summary>
		public string   TestRunnerName;
	}

	/// <summary>
	/// The outcome of executing a test.
	/// </summary>
	[Serializable]
	public enum TestState 
	{
		/// <summary>
		/// The test passed.
		/// </summary>
		Passed,
		/// <summary>
		/// The test failed.
		/// </summary>
		Failed, 
		/// <summary>
		/// The test was ignored.
		/// </summary>
		Ignored
	}
}
