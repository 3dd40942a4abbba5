// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface TextDocument
	{
		TextSelection Selection { get; }
		TextPoint StartPoint { get; }
		TextPoint EndPoint { get; }
	}
}
