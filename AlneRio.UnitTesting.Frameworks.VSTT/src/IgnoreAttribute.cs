/*
 * Ignores a test: IgnoreAttribute swaps the decorated case for an IgnoreTestCase whose Run always
 * throws AssertInconclusiveException, which derives from the framework's ignore exception base.
 */
using AlneRio.UnitTesting.Compatibility;
using AlneRio.UnitTesting.Exceptions;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[CompatibleException("Microsoft.VisualStudio.TestTools.UnitTesting.AssertInconclusiveException",
		"Microsoft.VisualStudio.QualityTools.UnitTestFramework")]
	public class AssertInconclusiveException : AssertIgnoreExceptionBase
	{
		public AssertInconclusiveException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Summary description for IgnoreAttribute.
	/// </summary>
	[CompatibleAttribute (
		 "Microsoft.VisualStudio.TestTools.UnitTesting.IgnoreAttribute",
		 "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
	 )]
	public class IgnoreAttribute : TestDecoratorAttributeBase
	{
		public IgnoreAttribute()
		{
		}

		/// <summary>
		/// Discards the incoming case entirely, keeping only its fixture and test names, so the
		/// test body and any decorators applied before this one never run.
		/// </summary>
		public override ITestCase Decorate(ITestCase testCase)
		{
			return new IgnoreTestCase(testCase.FixtureName, testCase.Name);
		}
	}

	internal class IgnoreTestCase : TestCaseBase
	{
		private string name;

		public IgnoreTestCase(string fixtureName, string name) : base(fixtureName, name)
		{
			this.name = name;
		}

		/// <summary>
		/// Ignores the fixture instance and reports the test as inconclusive every time it is run.
		/// </summary>
		public override void Run(object fixtureInstance)
		{
			throw new AssertInconclusiveException("Ignore");
		}
	}
}
