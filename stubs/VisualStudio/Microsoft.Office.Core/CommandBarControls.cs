// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files call.
namespace Microsoft.Office.Core
{
	public interface CommandBarControls
	{
		int Count { get; }
		CommandBarControl this[object Index] { get; }
		CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary);
	}
}
