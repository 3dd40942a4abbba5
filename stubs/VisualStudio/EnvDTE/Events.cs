// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Events
	{
		CommandEvents get_CommandEvents(string Guid, int ID);
		BuildEvents BuildEvents { get; }
		DebuggerEvents DebuggerEvents { get; }
		TaskListEvents get_TaskListEvents(string Filter = "");
	}
}
