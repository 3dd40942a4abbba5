// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeType
	{
		string Name { get; }
		string FullName { get; }
		string Language { get; }
		object Parent { get; }
		CodeElements Members { get; }
		CodeElements Bases { get; }
	}
}
