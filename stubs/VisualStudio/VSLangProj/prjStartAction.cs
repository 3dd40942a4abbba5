// Stand-in for Visual Studio's project automation API (VSLangProj): only the members AlneRio's files call.

namespace VSLangProj
{
	public enum prjStartAction
	{
		prjStartActionProject,
		prjStartActionProgram,
	}
}
