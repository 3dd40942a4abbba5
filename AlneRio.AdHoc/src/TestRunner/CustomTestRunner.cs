/*
 * Forwards each run request to a test runner type named by a CustomTestRunnerAttribute on the
 * assembly under test. Every call creates a fresh runner instance, so no state carries over
 * between runs. An assembly without the attribute yields NoTests.
 */
using System;
using System.Reflection;
using AlneRio.Framework;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// Custom test runner.
	/// </summary>
	public class CustomTestRunner : ITestRunner
	{
		/// <summary>
		/// Run all tests in the specified assembly.
		/// </summary>
		public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
		{
			ITestRunner testRunner = findTestRunner(assembly);
			if (testRunner == null) return TestRunState.NoTests;

			return testRunner.RunAssembly(testListener, assembly);
		}

		/// <summary>
		/// Run all tests in the specified namespace.
		/// </summary>
		public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
		{
			ITestRunner testRunner = findTestRunner(assembly);
			if (testRunner == null) return TestRunState.NoTests;
			
			return testRunner.RunNamespace(testListener, assembly, ns);
		}

		/// <summary>
		/// Run all the tests in a class.
		/// </summary>
		public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
		{
			ITestRunner testRunner = findTestRunner(assembly);
			if (testRunner == null) return TestRunState.NoTests;

			return testRunner.RunMember(testListener, assembly, member);
		}

		private static ITestRunner findTestRunner(Assembly assembly)
		{
			Type type = findTestRunnerType(assembly);
			if (type == null) return null;

			// Passing true lets the runner type have a non-public parameterless constructor; the
			// cast throws if the type does not implement ITestRunner.
			ITestRunner testRunner = (ITestRunner) Activator.CreateInstance(type, true);
			return testRunner;
		}

		private static Type findTestRunnerType(Assembly assembly)
		{
			object[] customAttributes =
				assembly.GetCustomAttributes(typeof(CustomTestRunnerAttribute), false);
			// Inherited attributes are not searched, and if several attributes are returned, only
			// the first one is used.
			if (customAttributes.Length == 0) return null;

			CustomTestRunnerAttribute customAttribute =
				(CustomTestRunnerAttribute) customAttributes[0];

			return customAttribute.TestRunnerType;
		}
	}
}
