// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files call.
namespace Microsoft.Office.Core
{
	public interface CommandBars
	{
		CommandBar this[object Index] { get; }
		CommandBarControl FindControl(object Type, object Id, object Tag, object Visible);
		CommandBarControls FindControls(object Type, object Id, object Tag, object Visible);
	}
}
