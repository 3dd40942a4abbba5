// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface UIHierarchy
	{
		DTE DTE { get; }
		object SelectedItems { get; }
		UIHierarchyItems UIHierarchyItems { get; }
		void DoDefaultAction();
		UIHierarchyItem GetItem(string Names);
	}
}
