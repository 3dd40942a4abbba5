/*
 * A control that owns a command bar, whose controls can include further popups.
 */
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	public interface ICommandBarPopup : ICommandBarControl
	{
		ICommandBar CommandBar{ get; }
	}

}
