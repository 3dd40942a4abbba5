/*
 * Marks a test method; each marked public method yields exactly one MethodTestCase under the
 * fixture's name, which TestClass then wraps in its decorators.
 */
using System;
using System.Reflection;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
	[CompatibleAttribute (
		 "Microsoft.VisualStudio.TestTools.UnitTesting.TestMethodAttribute",
		 "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
		)]
	public sealed class TestMethodAttribute : TestAttributeBase
	{
		public override ITestCase[] CreateTests(ITestFixture fixture, MethodInfo method)
		{
			return new ITestCase[1] {
										new MethodTestCase(fixture.Name, method)
									};
		}
	}
}
