// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files call.
namespace Microsoft.VisualStudio.CommandBars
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
