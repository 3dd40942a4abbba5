// Stand-in for Visual Studio's project automation API (VSLangProj): only the members AlneRio's files call.

namespace VSLangProj
{
	public interface References : System.Collections.IEnumerable
	{
	}
}
