/*
 * Marker attribute naming the instance method to run after each test; TestClass finds it and
 * builds a cleanup decorator, the last marked method found winning.
 */
using System;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	/// <summary>
	/// Summary description for TestCleanupAttribute.
	/// </summary>
	[CompatibleAttribute (
		  "Microsoft.VisualStudio.TestTools.UnitTesting.TestCleanupAttribute",
		  "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
		)]
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
	public sealed class TestCleanupAttribute : Attribute
	{
		public TestCleanupAttribute()
		{
		}
	}
}
