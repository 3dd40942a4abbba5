// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface UIHierarchyItems : System.Collections.IEnumerable
	{
		bool Expanded { get; set; }
		UIHierarchyItem Item(object index);
	}
}
