// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeElement
	{
		DTE DTE { get; }
		vsCMElement Kind { get; }
		string Name { get; }
		string FullName { get; }
		string Language { get; }
		ProjectItem ProjectItem { get; }
		bool IsCodeType { get; }
		vsCMInfoLocation InfoLocation { get; }
		TextPoint StartPoint { get; }
		TextPoint EndPoint { get; }
		TextPoint GetStartPoint(vsCMPart Part);
	}
}
