// Stand-in for Visual Studio's command bar API (Microsoft.VisualStudio.CommandBars): only the members AlneRio's files call.
using System.Collections;

namespace Microsoft.VisualStudio.CommandBars
{
	public interface CommandBarControls : IEnumerable
	{
		int Count { get; }
		CommandBarControl this[object Index] { get; }
		CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary);
	}
}
