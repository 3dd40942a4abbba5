// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface EditPoint : TextPoint
	{
		void StartOfLine();
		void EndOfLine();
		void EndOfDocument();
		bool FindPattern(string Pattern, int vsFindOptionsValue, ref EditPoint EndPoint, ref TextRanges Tags);
		string GetText(object PointOrCount);
	}
}
