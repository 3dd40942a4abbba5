// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface TaskItems : System.Collections.IEnumerable
	{
		TaskItem Add(string Category, string SubCategory, string Description, vsTaskPriority Priority, object Icon, bool Checkable, string File, int Line, bool CanUserDelete, bool FlushItem);
	}
}
