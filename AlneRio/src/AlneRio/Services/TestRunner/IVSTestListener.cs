/*
 * Declares the callbacks a test run reports through (run and suite start and finish, each finished
 * test, abort, unhandled exceptions and output text), plus delegate types whose signatures match
 * the test and output callbacks.
 */
using System;

namespace AlneRio.Services.TestRunner
{
	/// <summary>
	/// Listens for test events from AlneRio.NET.
	/// </summary>
	public interface IVSTestListener
	{
		void RunStarted(object sender, EventArgs e);
		void RunFinnished(object sender, EventArgs e);
		void TestFinnished(object sender, TestEventArgs e);
		void SuiteStarted(object sender, EventArgs e);
		void SuiteFinnished(object sender, EventArgs e);
		void Aborted(object sender, EventArgs e);
		void Exception(object sender, UnhandledExceptionEventArgs e);
		void OutputString(object sender, OutputStringEventArgs e);
	}

	public delegate void TestEventHandler(object source, TestEventArgs args);
	public delegate void OutputStringEventHandler(object source, OutputStringEventArgs args);
}
