// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Breakpoint
	{
		string FunctionName { get; }
		void Delete();
	}
}
