/*
 * Adds write-only picture and mask images and click-handler registration to a command bar control.
 */
using System;
using System.Drawing;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	public interface ICommandBarButton : ICommandBarControl
	{
		Image Picture{ set; }
		Image Mask{ set; }
		void RegisterClickEventHandler(EventHandler clickHandler);
	}
}
