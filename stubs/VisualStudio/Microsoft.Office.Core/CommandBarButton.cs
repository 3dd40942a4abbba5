// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files call.
namespace Microsoft.Office.Core
{
	public interface CommandBarButton : CommandBarControl
	{
		stdole.IPictureDisp Picture { set; }
		stdole.IPictureDisp Mask { set; }
		event _CommandBarButtonEvents_ClickEventHandler Click;
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);
}
