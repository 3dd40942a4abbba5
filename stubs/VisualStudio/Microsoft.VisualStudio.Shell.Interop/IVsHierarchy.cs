// Stand-in for Visual Studio's shell interop API (Microsoft.VisualStudio.Shell.Interop): only the members AlneRio's files call.

namespace Microsoft.VisualStudio.Shell.Interop
{
	public interface IVsHierarchy
	{
	}
}
