// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files use.
namespace Microsoft.VisualStudio.CommandBars
{
	public enum MsoControlType
	{
		msoControlButton = 1,
		msoControlComboBox = 4,
		msoControlPopup = 10,
	}
}
