// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files call.
namespace Microsoft.VisualStudio.CommandBars
{
	public interface CommandBars
	{
		CommandBar this[object Index] { get; }
		CommandBarControl FindControl(object Type, object Id, object Tag, object Visible);
		CommandBarControls FindControls(object Type, object Id, object Tag, object Visible);
	}
}
