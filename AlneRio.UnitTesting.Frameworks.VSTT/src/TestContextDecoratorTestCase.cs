/*
 * Decorated test case that gives the fixture its TestContext property and records the test's name
 * under the TestName key of the shared context's properties just before running the wrapped case.
 */
using System.Reflection;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	internal class TestContextDecoratorTestCase : DecoratorTestCaseBase
	{
		private PropertyInfo testContextProperty;
		private TestContext testContext;
		
		public TestContextDecoratorTestCase(ITestCase testCase, PropertyInfo testContextProperty, TestContext testContext) : base(testCase)
		{
			this.testContextProperty = testContextProperty;
			this.testContext = testContext;
		}

		public override void Run(object fixture)
		{
			this.testContextProperty.SetValue(fixture, this.testContext, null);
			this.testContext.Properties["TestName"] = this.Name;
			TestCase.Run( fixture );
		}
	}
}
