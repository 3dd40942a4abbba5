// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface OutputWindowPanes
	{
		OutputWindowPane Item(object index);
		OutputWindowPane Add(string Name);
	}
}
