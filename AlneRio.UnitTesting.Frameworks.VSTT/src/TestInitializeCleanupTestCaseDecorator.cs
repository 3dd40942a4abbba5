/*
 * Wraps each test so a class's initialize method runs before it and its cleanup method after it,
 * on the same fixture instance; either method may be null and is then skipped.
 */
using System.Reflection;

using AlneRio.UnitTesting.Exceptions;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	internal class TestInitializeCleanupTestCaseDecorator : ITestCaseDecorator
	{
		private MethodInfo setUpMethod;
		private MethodInfo tearDownMethod;

		public TestInitializeCleanupTestCaseDecorator(MethodInfo setUpMethod, MethodInfo tearDownMethod)
		{
			this.setUpMethod = setUpMethod;
			this.tearDownMethod = tearDownMethod;
		}

		public ITestCase Decorate(ITestCase testCase)
		{
			return new SetUpTearDownDecoratorTestCase(testCase, setUpMethod, tearDownMethod);
		}
	
		private class SetUpTearDownDecoratorTestCase : DecoratorTestCaseBase
		{
			private MethodInfo setUpMethod;
			private MethodInfo tearDownMethod;

			public SetUpTearDownDecoratorTestCase(ITestCase testCase, MethodInfo setUpMethod, MethodInfo tearDownMethod) : base(testCase)
			{
				this.setUpMethod = setUpMethod;
				this.tearDownMethod = tearDownMethod;
			}

			/// <summary>
			/// Cleanup runs in the finally block, so it follows a failed initialize or test too; if
			/// cleanup throws, its exception replaces the earlier one.
			/// </summary>
			public override void Run(object fixtureInstance)
			{
				try 
				{
					if(setUpMethod != null) 
					{
						try 
						{
							// Invoked with no arguments; reflection wraps the method's own
							// exception, which is unwrapped here into a UnitTestingException.
							setUpMethod.Invoke(fixtureInstance, null);
						}
						catch(TargetInvocationException e)
						{
							throw new UnitTestingException(e.InnerException);
						}
					}
					TestCase.Run(fixtureInstance);

				}
				finally 
				{
					if(tearDownMethod != null) 
					{
						try 
						{
							tearDownMethod.Invoke(fixtureInstance, null);
						}
						catch(TargetInvocationException e)
						{
							throw new UnitTestingException(e.InnerException);
						}
					}
				}
			}
		}
	}
}
