// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeProperty
	{
		string Name { get; }
		string FullName { get; }
		string Language { get; }
		CodeClass Parent { get; }
		CodeFunction Getter { get; }
		CodeFunction Setter { get; }
	}
}
