/*
 * Adds a ClickHandler constructor that chains to the two-argument one, then subscribes
 * ocCommandBarButton_Click to the Office button's Click event, keeping the delegate in a field.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	internal partial class OCommandBarButton
	{
		private partial class ClickHandler
		{
			public ClickHandler(ICommandBarButton sender, CommandBarButton btn, EventHandler clickHandler) : this(sender, clickHandler)
			{
				ocClickEventHandler=new _CommandBarButtonEvents_ClickEventHandler(ocCommandBarButton_Click);
				btn.Click+=ocClickEventHandler;
			}
		}
	}
}
