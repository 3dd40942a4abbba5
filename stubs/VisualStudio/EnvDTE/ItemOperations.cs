// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface ItemOperations
	{
		Window OpenFile(string FileName, string ViewKind = "{00000000-0000-0000-0000-000000000000}");
		Window Navigate(string URL = "", vsNavigateOptions Options = vsNavigateOptions.vsNavigateOptionsDefault);
	}
}
