/*
 * Marker attribute naming the instance method to run before each test; TestClass finds it and
 * builds an initialize decorator, the last marked method found winning.
 */
using System;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	/// <summary>
	/// Summary description for TestInitializeAttribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=true)]
	[CompatibleAttribute (
		  "Microsoft.VisualStudio.TestTools.UnitTesting.TestInitializeAttribute",
		  "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
		)]
	public sealed class TestInitializeAttribute : Attribute
	{
		public TestInitializeAttribute()
		{
		}
	}
}
