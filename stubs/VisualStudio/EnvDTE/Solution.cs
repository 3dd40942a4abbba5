// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface _Solution : System.Collections.IEnumerable
	{
		int Count { get; }
		Project Item(object index);
		Projects Projects { get; }
		SolutionBuild SolutionBuild { get; }
		string FileName { get; }
		Properties Properties { get; }
	}

	public interface Solution : _Solution
	{
	}
}
