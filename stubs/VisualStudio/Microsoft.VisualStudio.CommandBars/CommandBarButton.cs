// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files call.
namespace Microsoft.VisualStudio.CommandBars
{
	public interface CommandBarButton : CommandBarControl
	{
		stdole.StdPicture Picture { set; }
		stdole.StdPicture Mask { set; }
		event _CommandBarButtonEvents_ClickEventHandler Click;
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref sbyte CancelDefault);
}
