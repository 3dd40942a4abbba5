// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.
using System.Collections;

namespace EnvDTE
{
	public interface Breakpoints : IEnumerable
	{
		Breakpoints Add(string Function = "", string File = "", int Line = 1, int Column = 1);
	}
}
