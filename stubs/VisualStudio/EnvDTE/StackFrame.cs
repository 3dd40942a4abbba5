// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface StackFrame
	{
		string FunctionName { get; }
		string Language { get; }
		string Module { get; }
		string ReturnType { get; }
		Expressions Arguments { get; }
		Expressions Locals { get; }
	}
}
