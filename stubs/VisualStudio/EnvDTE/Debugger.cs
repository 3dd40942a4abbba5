// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Debugger
	{
		StackFrame CurrentStackFrame { get; }
		Breakpoints Breakpoints { get; }
		Processes LocalProcesses { get; }
		void DetachAll();
		void Go(bool WaitForBreakOrEnd = true);
	}
}
