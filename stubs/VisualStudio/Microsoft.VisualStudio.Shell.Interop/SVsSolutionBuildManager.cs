// Stand-in for Visual Studio's shell interop API (Microsoft.VisualStudio.Shell.Interop): only the members AlneRio's files call.

namespace Microsoft.VisualStudio.Shell.Interop
{
	/// <summary>Service id of the solution build manager (the files ask for <c>typeof(SVsSolutionBuildManager).GUID</c>).</summary>
	public interface SVsSolutionBuildManager
	{
	}
}
