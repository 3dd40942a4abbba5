// Stand-in for Visual Studio's shell interop API (Microsoft.VisualStudio.Shell.Interop): only the members AlneRio's files call.

namespace Microsoft.VisualStudio.Shell.Interop
{
	public interface IVsBuildableProjectCfg
	{
		int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady);
		int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions);
	}
}
