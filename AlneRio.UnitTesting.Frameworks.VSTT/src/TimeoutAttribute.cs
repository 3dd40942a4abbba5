/*
 * Bounds a test's running time: the decorator runs the wrapped case on a new thread, waits up to
 * the given milliseconds, aborts the thread if it is still alive and reports a failure. Exceptions
 * from the worker are stored in a field and rethrown on the calling thread after the join.
 */
using System;
using System.Diagnostics;
using System.Threading;

using AlneRio.UnitTesting.Compatibility;
using AlneRio.UnitTesting.Exceptions;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
    [CompatibleAttribute (
        "Microsoft.VisualStudio.TestTools.UnitTesting.TimeoutAttribute",
        "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
    )]
	public class TimeoutAttribute : TestDecoratorAttributeBase
	{
        [CompatibleProperty("Timeout")]		
		private int timeout;
		
		public TimeoutAttribute(int timeout)
		{
			this.timeout = timeout;
		}

		public override ITestCase Decorate(ITestCase testCase)
		{
			return new TimeoutDecorator(testCase, timeout);
		}

		private class TimeoutDecorator : DecoratorTestCaseBase
		{
			private int timeout;
			private object fixtureInstance;
			/// <summary>
			/// Shared with the worker thread; written there before it ends and read here only after
			/// Join returns.
			/// </summary>
			private Exception exception;

			public TimeoutDecorator(ITestCase testCase, int timeout) : base(testCase)
			{
				this.timeout = timeout;
			}

			public override void Run(object fixtureInstance)
			{
				this.fixtureInstance = fixtureInstance;

				Thread thread = new Thread(new ThreadStart(run));
				thread.Start();
			
				// A zero or negative timeout waits with no limit.
				if(timeout > 0) 
				{
					thread.Join(timeout);
				}
				else 
				{
					thread.Join();
				}

				if(thread.IsAlive) 
				{
					try 
					{
						thread.Abort();
					}
					catch(Exception e) 
					{
						Trace.WriteLine(e);
					}

					// Milliseconds to seconds for the message, so 1500 becomes 1.50.
					double timeoutSeconds = timeout / 1000.0;

					string message = string.Format("Exceeded specified execution timeout period of '{0:F2}' seconds.", timeoutSeconds);
					throw new AssertFailException(message);
				}
				else if(exception != null) 
				{
					throwException(exception);
				}
			}
	
			/// <summary>
			/// Keeps framework exceptions as they are and wraps any other, so the caller always
			/// gets a UnitTestingException.
			/// </summary>
			private static void throwException(Exception e) 
			{
				if(e is UnitTestingException) 
				{
					throw e;
				}
				throw new UnitTestingException(e);
			}

			private void run() 
			{
				try 
				{
					TestCase.Run(fixtureInstance);
				}
				catch(Exception e) 
				{
					exception = e;
				}
			}
		}
	}
}
