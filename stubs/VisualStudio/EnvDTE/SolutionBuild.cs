// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface SolutionBuild
	{
		void Build(bool WaitForBuildToFinish = false);
		vsBuildState BuildState { get; }
		int LastBuildInfo { get; }
		SolutionConfiguration ActiveConfiguration { get; }
	}
}
