// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files call.
namespace Microsoft.VisualStudio.CommandBars
{
	public interface CommandBarControl
	{
		string Caption { get; set; }
		string Tag { get; set; }
		bool BeginGroup { get; set; }
		int Index { get; }
		void Delete(object Temporary);
		CommandBarControl Move(object Bar, object Before);
	}
}
