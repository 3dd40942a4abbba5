/*
 * A custom test runner is registered through the assembly attribute. All three entry points hand
 * run a list of types and an optional method name. run calls every public instance method declared
 * on those types whose name ends in Fact, each on a new instance, and reports each outcome to the
 * listener. It combines the outcomes into a run state: NoTests when nothing ran, Success when all
 * passed, Failure when any failed.
 */
using System;
using System.Reflection;
using AlneRio.Framework;

[assembly: CustomTestRunner(typeof(CustomRunnerExample.FactRunner))]

namespace CustomRunnerExample
{
	/// <summary>
	/// A tiny test framework: the public instance methods whose names end in "Fact" are tests.
	/// </summary>
	class FactRunner : ITestRunner
	{
		public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
		{
			return run(testListener, assembly.GetExportedTypes(), null);
		}

		public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
		{
			// Namespaces are compared exactly, so types in nested namespaces are left out.
			return run(testListener, Array.FindAll(assembly.GetExportedTypes(), t => t.Namespace == ns), null);
		}

		public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
		{
			Type type = member as Type;
			// A Type runs all its facts; any other member runs the methods of that name on its
			// declaring type, every overload included.
			return type != null ? run(testListener, new[] { type }, null) : run(testListener, new[] { member.DeclaringType }, member.Name);
		}

		static TestRunState run(ITestListener testListener, Type[] types, string methodName)
		{
			TestRunState state = TestRunState.NoTests;
			foreach (Type type in types)
			{
				// DeclaredOnly leaves out inherited methods, so only methods written on the type
				// itself count.
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
				{
					// Facts.Helper is skipped because its name lacks the suffix.
					if (!method.Name.EndsWith("Fact") || (methodName != null && method.Name != methodName))
						continue;
					TestResult result = new TestResult();
					result.Name = type.FullName + "." + method.Name;
					result.TotalTests = 1;
					result.TestRunnerName = "Facts";
					try
					{
						method.Invoke(Activator.CreateInstance(type), null);
						result.State = TestState.Passed;
						// Only NoTests is raised to Success, so a pass after a failure leaves
						// Failure; for Facts, OneFact gives Success and TwoFact then gives
						// Failure.
						if (state == TestRunState.NoTests) state = TestRunState.Success;
					}
					catch (TargetInvocationException e)
					{
						result.State = TestState.Failed;
						// The test's own exception is the inner one; Invoke wraps it.
						result.Message = e.InnerException.Message;
						result.StackTrace = e.InnerException.StackTrace;
						state = TestRunState.Failure;
					}
					testListener.TestFinished(result);
				}
			}
			return state;
		}
	}

	public class Facts
	{
		public void OneFact()
		{
		}

		public void TwoFact()
		{
			throw new InvalidOperationException("TwoFact fails.");
		}

		public void Helper()
		{
		}
	}
}
