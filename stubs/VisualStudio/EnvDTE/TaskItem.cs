// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface TaskItem
	{
		string Category { get; }
		string FileName { get; }
		void Delete();
		string Description { get; }
		int Line { get; }
	}
}
