using System;
using System.Reflection;

namespace AlneRio.Framework
{
	/// <summary>
	/// The interface implemented by all test runners.
	/// </summary>
	public interface ITestRunner 
	{
		/// <summary>
		/// Runs all tests in the specified assembly.
		/// </summary>
		/// <param name="testListener">The interface by which the test runner displays its results in the IDE.</param>
		/// <param name="assembly">The assembly to be tested.</param>
		/// <returns>AlneRio.Framework.TestRunState</returns>
		TestRunState RunAssembly(ITestListener testListener, Assembly assembly);

		/// <summary>
		/// Runs all tests in the specified namespace.
		/// </summary>
		/// <param name="testListener">The interface by which the test runner displays its results in the IDE.</param>
		/// <param name="assembly">The assembly in which the specified namespace belongs.</param>
		/// <param name="ns">The namespace in which to run the all of the tests.</param>
		/// <returns>AlneRio.Framework.TestRunState</returns>
		TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns);
		
		/// <summary>
		/// Runs individual test methods, classes and static test suites.
		/// </summary>
		/// <param name="testListener">The interface by which the test runner displays its results in the IDE.</param>
		/// <param name="assembly">The assembly in which the specified member belongs.</param>
		/// <param name="member">The test method, class or static test suite to be run.</param>
		/// <returns>AlneRio.Framework.TestRunState</returns>
		TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member);
	}

	/// <summary>
	/// Possible outcomes of executing a set of tests.
	/// </summary>
	[Serializable]
	public enum TestRunState 
	{
		/// <summary>
		/// All tests completed successfully.
		/// </summary>
		Success,
		/// <summary>
		/// One or more tests completed with a failure.
		/// </summary>
		Failure,
		/// <summary>
		/// An error occurred while executing the tests.
		/// </summary>
		Error,
		/// <summary>
		/// The test fixture contained no tests.
		/// </summary>
		NoTests
	}
}
