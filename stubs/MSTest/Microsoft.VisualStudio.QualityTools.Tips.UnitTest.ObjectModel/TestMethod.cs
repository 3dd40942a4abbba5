// Stand-in for MSTest's unit test object model (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.ObjectModel): only the members AlneRio.MSTestRunner and the stand-in adapter and tip use.
using System;

namespace Microsoft.VisualStudio.TestTools.TestTypes.Unit
{
	/// <summary>The method a unit test runs, named by its class, and the exception it must throw.</summary>
	[Serializable]
	public class TestMethod
	{
		public TestMethod(string name, string fullClassName)
		{
			Name = name;
			FullClassName = fullClassName;
		}

		public string Name { get; private set; }

		public string FullClassName { get; private set; }

		/// <summary>Assembly-qualified name of the exception type the method must throw, or null.</summary>
		public string ExpectedException { get; set; }

		/// <summary>The message the expected exception must carry, or null for any message.</summary>
		public string ExpectedExceptionMessage { get; set; }
	}
}
