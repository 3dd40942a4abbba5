// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface TextPoint
	{
		bool AtEndOfDocument { get; }
		TextDocument Parent { get; }
		EditPoint CreateEditPoint();
		bool TryToShow(vsPaneShowHow How = vsPaneShowHow.vsPaneShowCentered, object PointOrCount = null);
	}
}
