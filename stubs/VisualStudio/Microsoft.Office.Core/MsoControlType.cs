// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files use.
namespace Microsoft.Office.Core
{
	public enum MsoControlType
	{
		msoControlButton = 1,
		msoControlComboBox = 4,
		msoControlPopup = 10,
	}
}
