// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Documents : System.Collections.IEnumerable
	{
		int Count { get; }
		Document Item(object index);
	}
}
