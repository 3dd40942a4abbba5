// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface OutputWindowPane
	{
		void Activate();
		void Clear();
		OutputWindowPanes Collection { get; }
		DTE DTE { get; }
		void ForceItemsToTaskList();
		string Guid { get; }
		string Name { get; }
		void OutputString(string Text);
		void OutputTaskItemString(string Text, vsTaskPriority Priority, string SubCategory, vsTaskIcon Icon, string FileName, int Line, string Description, bool Force);
		TextDocument TextDocument { get; }
	}
}
