using System.Collections;
using AlneRio.TestRunner.Framework;

namespace AlneRio.Services.TestRunner
{
	/// <summary>
	/// A test runner that is told which project it is running.
	/// </summary>
	public interface IProjectTestRunner : ITestRunner
	{
		object CurrentProject { set; }
	}

	/// <summary>
	/// What a test runner needs done before it runs.
	/// </summary>
	public interface ITestRunnerInfo
	{
		bool BuildRequired { get; }

		bool SaveAllRequired { get; }

		IDictionary BuildGlobalProperties { get; }
	}
}
