/*
 * Builds the runnable cases for one class marked as a test class. The constructor collects
 * class-level set-up and tear-down from static methods, then registers a decorator for per-test
 * initialize and cleanup and, if the class has a TestContext property, one for the test context.
 * CreateTestCases turns each test method into cases and wraps them first in those class
 * decorators, then in the method's own decorator attributes. The single context object is shared
 * by every test of the class.
 */
using System;
using System.Collections;
using System.Reflection;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	internal sealed class TestClass : TestFixtureBase
	{
		// Test context
		private TestContext testContext = new AlneRioTestContext();

		public TestClass(System.Type fixtureType) : base(fixtureType)
		{
			addClassInitializeAndCleanup(fixtureType);
			addSetUpTearDown(fixtureType);
			addTestContext(fixtureType);
		}

		private void addTestContext(System.Type fixtureType)
		{
			PropertyInfo testContextProperty = fixtureType.GetProperty("TestContext");
			if (testContextProperty != null)
			{
				TestCaseDecorators.Add(new TestContextTestCaseDecorator(testContextProperty, testContext));
			}
		}

		private void addClassInitializeAndCleanup(System.Type fixtureType)
		{
			// Only public static methods declared on this type itself are searched; if several
			// carry the attribute, the last one assigned wins.
			foreach(MethodInfo method in fixtureType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public))
			{
				object[] attributes = CompatibleAttributeUtilities.GetCustomAttributes(method, typeof(ClassInitializeAttribute), false);
				foreach(ClassInitializeAttribute classInitializeAttribute in attributes)
				{
					ITestCase[] testCases = classInitializeAttribute.CreateTests(this, method);

					foreach(ITestCase testCase in testCases)
					{
						SetUp = testCase;
					}
				}

				attributes = CompatibleAttributeUtilities.GetCustomAttributes(method, typeof(ClassCleanupAttribute), false);
				foreach(ClassCleanupAttribute classCleanupAttribute in attributes)
				{
					ITestCase[] testCases = classCleanupAttribute.CreateTests(this, method);

					foreach(ITestCase testCase in testCases)
					{
						TearDown = testCase;
					}
				}
			}
		}

		private void addSetUpTearDown(System.Type fixtureType)
		{
			MethodInfo setUpMethod = null;
			MethodInfo tearDownMethod = null;

			// Public methods, including inherited ones, are scanned; with several marked methods
			// the last visited wins, and the decorator is added only if at least one exists.
			foreach(MethodInfo method in fixtureType.GetMethods()) 
			{
				object[] setUpAttributes = CompatibleAttributeUtilities.GetCustomAttributes(method, typeof(TestInitializeAttribute), false);
				foreach(TestInitializeAttribute testInitializeAttribute in setUpAttributes)
				{
					setUpMethod = method;
				}

				object[] tearDownAttributes = CompatibleAttributeUtilities.GetCustomAttributes(method, typeof(TestCleanupAttribute), false);
				foreach(TestCleanupAttribute testCleanupAttribute in tearDownAttributes)
				{
					tearDownMethod = method;
				}
			}

			if(setUpMethod != null || tearDownMethod != null) 
			{
				TestCaseDecorators.Add(new TestInitializeCleanupTestCaseDecorator(setUpMethod, tearDownMethod));
			}
		}		

		public TestContext TestContext 
		{
			get 
			{
				return testContext;
			}
		}

		public override ITestCase[] CreateTestCases()
		{
			ArrayList testCases = new ArrayList();

			foreach(MethodInfo method in FixtureType.GetMethods()) 
			{
				object[] decorators = CompatibleAttributeUtilities.GetCustomAttributes(method, typeof(TestDecoratorAttributeBase), true);

				object[] testMethodAttributes = CompatibleAttributeUtilities.GetCustomAttributes(method, typeof(TestAttributeBase), true);
				foreach(TestAttributeBase testMethodAttribute in testMethodAttributes) 
				{
					ITestCase[] methodTestCases = testMethodAttribute.CreateTests(this, method);

					foreach(ITestCase methodTestCase in methodTestCases) 
					{
						ITestCase testCase = methodTestCase;

						// Add test-level decorators
						foreach(ITestCaseDecorator decorator in TestCaseDecorators)
						{
							// Decorators apply in list order, so one added later wraps outside
							// earlier ones: of those added here, the test-context wrapper sits
							// around the initialize and cleanup wrapper.
							testCase = decorator.Decorate(testCase);
						}

						// Add method-level decorators
						foreach(ITestCaseDecorator decorator in decorators) 
						{
							// Method attributes such as timeout, expected exception and ignore
							// wrap outermost, so a timeout also covers initialize and cleanup, and
							// ignore replaces the whole chain.
							testCase = decorator.Decorate(testCase);
						}

						testCases.Add(testCase);
					}
				}
			}
			return (ITestCase[]) testCases.ToArray(typeof(ITestCase));
		}

		public override object CreateInstance()
		{
			return Activator.CreateInstance(FixtureType);
		}
	}
}
