/*
 * Produces, for each test, a wrapper that carries the class's TestContext property and shared
 * context object; TestClass adds it only when that property exists.
 */
using System.Reflection;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	internal class TestContextTestCaseDecorator : ITestCaseDecorator
	{
		private PropertyInfo testContextProperty;
		private TestContext testContext;
		
		public TestContextTestCaseDecorator(PropertyInfo testContextProperty, TestContext testContext)
		{
			this.testContextProperty = testContextProperty;
			this.testContext = testContext;
		}

		public ITestCase Decorate(ITestCase testCase)
		{
			return new TestContextDecoratorTestCase(testCase, testContextProperty, testContext);
		}
	}
}
