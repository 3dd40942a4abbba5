// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface ProjectItem
	{
		string Name { get; }
		string Kind { get; }
		object Object { get; }
		Project ContainingProject { get; }
		Project SubProject { get; }
		Document Document { get; }
		FileCodeModel FileCodeModel { get; }
		ProjectItems ProjectItems { get; }
		Window Open(string ViewKind = Constants.vsViewKindPrimary);
		string get_FileNames(short index);
	}
}
