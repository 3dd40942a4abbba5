/*
 * Adds a readable and writable width to a command bar control.
 */
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	public interface ICommandBarComboBox : ICommandBarControl
	{
		int Width{ get; set; }
	}

}
