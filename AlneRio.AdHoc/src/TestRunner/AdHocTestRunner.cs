/*
 * Runs one member, named by a documentation cref, as a single ad-hoc test and reports the outcome
 * to an ITestListener. Run records the calling thread so that Abort, called from another thread,
 * can abort the run in progress. runAdHoc resolves the cref to a member and refuses members tied
 * to a registered known framework. It then picks a method through AdHocDefaults, builds default
 * arguments, and invokes the method either statically or on a new instance. Setup problems are
 * written to the listener as errors and return NoTests, while an exception from the invoked code
 * becomes a failed TestResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using TortaTec.Xml.Documentation;
using AlneRio.Framework;
using AlneRio.Framework.Resident;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// Runs ad-hoc tests.
	/// </summary>
	public class AdHocTestRunner : MarshalByRefObject, IResidentTestRunner
	{
		private Thread _thread;

		/// <summary>
		/// Runs the test.
		/// </summary>
		public TestRunState Run(ITestListener testListener, string assemblyFile, string cref)
		{
			try
			{
				// Stored before the run starts and cleared in the finally, so an Abort that
				// arrives after the run has returned finds null and does nothing.
				_thread = Thread.CurrentThread;
				return runAdHoc(testListener, assemblyFile, cref);
			}
			finally
			{
				_thread = null;
			}
		}

		/// <summary>
		/// Runs an ad-hoc test.
		/// </summary>
		private TestRunState runAdHoc(ITestListener testListener, string assemblyPath, string cref)
		{
			// Don't try to run a null cref.
			if (cref == null)
				return TestRunState.NoTests;

			// Can't run namespace.
			if (cref.StartsWith("N:"))
			{
				testListener.WriteLine("You can't execute a namespace as an ad-hoc test.", Category.Error);
				return TestRunState.NoTests;
			}

			// The assembly is loaded by name, not by path: "Tests.dll" becomes "Tests", so it must
			// be resolvable from the current load context.
			string assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
			Assembly assembly = Assembly.Load(assemblyName);

			MemberInfo member;
			try
			{
				member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
			}
			catch (Exception ex)
			{
				testListener.WriteLine(ex.Message, Category.Error);
				return TestRunState.NoTests;
			}

			// Check the target member for known frameworks.
			KnownFramework knownFramework = KnownFrameworkUtilities.FindKnownFramework(member);
			// A member is refused if any of its custom attributes comes from an assembly listed in
			// the registry; each warning line is reported and nothing is run.
			if (knownFramework != null)
			{
				// Report the found known framework.
				foreach (string warning in knownFramework.Warning)
					testListener.WriteLine(warning, Category.Error);

				return TestRunState.NoTests;
			}

			MethodInfo method;
			object[] parameters;
			try
			{
				method = AdHocDefaults.GetDefaultMethod(member);

				// Check for no-method types.
				if (method == null && member is System.Type)
				{
					testListener.WriteLine("The target type doesn't contain tests " +
						"from a known test framework or a 'Main' method.", Category.Error);
					return TestRunState.NoTests;
				}

				// Check for no-method members.
				if (method == null) return TestRunState.NoTests;
			}
			catch (Exception ex)
			{
				testListener.WriteLine(ex.Message, Category.Error);
				return TestRunState.NoTests;
			}

			try
			{
				ParameterInfo[] parameterInfos = method.GetParameters();
				// Array parameters get an empty array of the same rank, so Main(string[] args)
				// receives a zero-length array; every other parameter gets null.
				parameters = AdHocDefaults.GetDefaultParameters(parameterInfos);
			}
			catch (Exception ex)
			{
				testListener.WriteLine(ex.Message, Category.Error);
				return TestRunState.NoTests;
			}
		
			// Timing starts after lookup and argument building, so the reported span covers
			// construction, invocation and disposal only.
			DateTime startTime = DateTime.Now;

			Exception runException = null;
			try
			{
				if (method.IsStatic)
				{
					object returnValue = method.Invoke(null, parameters);
					if (returnValue != null)
						Trace.WriteLine(returnValue, "_verbose");
				}
				else
				{
					Type reflectedType = method.ReflectedType;
					// Only a parameterless constructor is accepted, public or not.
					ConstructorInfo constructorInfo = reflectedType.GetConstructor(
						BindingFlags.Instance 
						| BindingFlags.Public | BindingFlags.NonPublic, null, new Type[]{}, null);
					if (constructorInfo == null)
					{
						testListener.WriteLine("The containing class must have a default constructor.", Category.Error);
						return TestRunState.NoTests;
					}

					// The instance is disposed in the finally even when the method throws.
					object obj = constructorInfo.Invoke(new object[]{});
					try
					{
						object returnValue = method.Invoke(obj, parameters);
						if (returnValue != null)
							Trace.WriteLine(returnValue, "_verbose");
					}
					finally
					{
						IDisposable disposable = obj as IDisposable;
						if (disposable != null) disposable.Dispose();
					}
				}
			}
			catch (TargetInvocationException tiex)
			{
				// Reflection wraps exceptions from the invoked code, or from the constructor, so
				// the inner exception is unwrapped to report the test's own message and stack
				// trace.
				runException = tiex.InnerException;
			}
			catch (Exception ex)
			{
				runException = ex;
			}

			TestResult result = new TestResult();
			result.Name = cref;
			result.TimeSpan = DateTime.Now - startTime;
			result.TotalTests = 1;

			// Report the state and exit.
			if (runException != null)
			{
				result.State = TestState.Failed;
				result.Message = runException.Message;
				result.StackTrace = runException.ToString();
				testListener.TestFinished(result);
				return TestRunState.Failure;
			}
			result.State = TestState.Passed;
			testListener.TestFinished(result);
			return TestRunState.Success;
		}

		public void Abort()
		{
			// The field is copied once, so a concurrent clear between the null check and the call
			// cannot cause a null dereference.
			Thread thread = _thread;
			if (thread != null)
				thread.Abort();
		}
	}
}
