// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeModel
	{
		string Language { get; }
		CodeElements CodeElements { get; }
		Project Parent { get; }
	}
}
