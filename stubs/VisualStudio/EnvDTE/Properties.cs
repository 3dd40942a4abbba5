// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Properties : System.Collections.IEnumerable
	{
		Property Item(object index);
	}
}
