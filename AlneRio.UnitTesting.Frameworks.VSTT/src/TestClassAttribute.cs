/*
 * Marks a class as a test class; the runner gets one TestClass fixture for each concrete class.
 */
using System;

using AlneRio.UnitTesting.Compatibility;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
	[CompatibleAttribute (
		"Microsoft.VisualStudio.TestTools.UnitTesting.TestClassAttribute",
		"Microsoft.VisualStudio.QualityTools.UnitTestFramework"
		)]
	public sealed class TestClassAttribute : TestFixtureAttributeBase
	{

		public TestClassAttribute()
		{
		}

		public override ITestFixture[] CreateFixtures(Type fixtureType)
		{
			// Abstract classes cannot be instantiated, so they yield an empty array.
			if(fixtureType.IsAbstract) 
			{
				return new ITestFixture[0];
			}

			return new ITestFixture[1] { new TestClass(fixtureType) };
		}
	}
}
