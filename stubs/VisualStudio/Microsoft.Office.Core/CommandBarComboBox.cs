// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files call.
namespace Microsoft.Office.Core
{
	public interface CommandBarComboBox : CommandBarControl
	{
		int Width { get; set; }
	}
}
