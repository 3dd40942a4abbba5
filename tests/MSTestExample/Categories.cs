/*
 * Four empty MSTest methods differ only in category: Fast, Slow, a Slow given through TestProperty
 * instead of TestCategory, and one with no category.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace MSTestExample.Categories
{
	[TestClass]
	public class Categorized
	{
		[TestMethod, TestCategory("Fast")]
		public void Fast()
		{
		}

		[TestMethod, TestCategory("Slow")]
		public void Slow()
		{
		}

		/// <summary>
		/// This method's category is set as a TestProperty named TestCategory rather than with the
		/// TestCategory attribute.
		/// </summary>
		[TestMethod, TestProperty("TestCategory", "Slow")]
		public void SlowByProperty()
		{
		}

		[TestMethod]
		public void None()
		{
		}
	}
}
