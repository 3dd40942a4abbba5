// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files call.
namespace Microsoft.VisualStudio.CommandBars
{
	public interface CommandBarComboBox : CommandBarControl
	{
		int Width { get; set; }
	}
}
