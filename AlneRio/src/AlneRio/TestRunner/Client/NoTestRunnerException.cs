/*
 * Exception type for a missing test runner; its constructors only forward message and inner
 * exception to the base class.
 */
using System;

namespace AlneRio.TestRunner.Client
{
	public class NoTestRunnerException : ApplicationException
	{
		public NoTestRunnerException() {}

		public NoTestRunnerException(String message) : base(message) {}

		public NoTestRunnerException(String message, Exception e) : base(message, e) {}
	}
}
