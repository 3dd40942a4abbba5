/*
 * Marks a static method to run once before a class's tests; TestClass stores the single case it
 * builds as the fixture's SetUp.
 */
using System;
using System.Reflection;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
    [CompatibleAttribute (
        "Microsoft.VisualStudio.TestTools.UnitTesting.ClassInitializeAttribute",
        "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
    )]
	public sealed class ClassInitializeAttribute : Attribute, ITestCaseFactory
	{
		/// <summary>
		/// Rejects any fixture not built by TestClass, then builds one case with a one-element
		/// argument array holding null, so the method receives null rather than the class's test
		/// context.
		/// </summary>
		public ITestCase[] CreateTests(ITestFixture fixture, MethodInfo method)
		{
			TestClass testClass = fixture as TestClass;
			if(testClass == null) 
			{
				throw new Exception("[ClassInitialize] is only valid on classes marked with [TestClass]");
			}

			return new ITestCase[1] {
										new MethodTestCase(fixture.Name, method, new object[1])
									};
		}
	}
}
