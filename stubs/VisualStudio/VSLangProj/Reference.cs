// Stand-in for Visual Studio's project automation API (VSLangProj): only the members AlneRio's files call.

namespace VSLangProj
{
	public interface Reference
	{
		string Name { get; }
		string Path { get; }
		string Version { get; }
		EnvDTE.Project SourceProject { get; }
	}
}
