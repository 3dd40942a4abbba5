// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files call.
namespace Microsoft.Office.Core
{
	public interface CommandBar
	{
		CommandBarControls Controls { get; }
		object Parent { get; }
		int Index { get; }
		string Name { get; }
		bool Visible { get; set; }
		CommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive);
	}
}
