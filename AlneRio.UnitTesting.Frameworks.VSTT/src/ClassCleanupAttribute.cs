/*
 * Marks a static method to run once after a class's tests; TestClass stores the single case it
 * builds as the fixture's TearDown.
 */
using System;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
    [CompatibleAttribute (
        "Microsoft.VisualStudio.TestTools.UnitTesting.ClassCleanupAttribute",
        "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
    )]
	public sealed class ClassCleanupAttribute : Attribute, ITestCaseFactory
	{
		/// <summary>
		/// Builds exactly one case under the fixture's name and, unlike class initialize, accepts
		/// any fixture type.
		/// </summary>
		public ITestCase[] CreateTests(ITestFixture fixture, System.Reflection.MethodInfo method)
		{
			return new ITestCase[1] {
										new MethodTestCase(fixture.Name, method)
									};
		}
	}
}
