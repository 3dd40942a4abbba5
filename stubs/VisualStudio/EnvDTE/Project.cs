// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Project
	{
		string Name { get; }
		string Kind { get; }
		string FileName { get; }
		string FullName { get; }
		string UniqueName { get; }
		object Object { get; }
		Properties Properties { get; }
		ProjectItems ProjectItems { get; }
		ProjectItem ParentProjectItem { get; }
		ConfigurationManager ConfigurationManager { get; }
		CodeModel CodeModel { get; }
		DTE DTE { get; }
	}
}
