// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeFunction
	{
		string Name { get; }
		string FullName { get; }
		string Language { get; }
		object Parent { get; }
		vsCMFunction FunctionKind { get; }
		bool IsShared { get; }
		CodeElements Parameters { get; }
		CodeTypeRef Type { get; }
	}
}
