// Stand-in for MSTest's engine (Microsoft.VisualStudio.QualityTools.Common): only the members AlneRio.MSTestRunner calls.
namespace Microsoft.VisualStudio.TestTools.Common
{
	public class TestCategoryItem
	{
		public TestCategoryItem(string testCategory)
		{
			TestCategory = testCategory;
		}

		public string TestCategory { get; private set; }
	}
}
