// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface TextSelection
	{
		TextPoint TopPoint { get; }
		VirtualPoint ActivePoint { get; }
		void MoveToPoint(TextPoint Point, bool Extend = false);
		void MoveToLineAndOffset(int Line, int Offset, bool Extend = false);
	}
}
