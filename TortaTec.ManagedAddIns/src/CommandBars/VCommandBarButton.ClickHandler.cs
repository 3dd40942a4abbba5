/*
 * Adds a ClickHandler constructor that chains to the two-argument one, then subscribes
 * vcCommandBarButton_Click to the Visual Studio button's Click event, keeping the delegate in a
 * field.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	internal partial class VCommandBarButton
	{
		private partial class ClickHandler
		{
			public ClickHandler(ICommandBarButton sender, CommandBarButton btn, EventHandler clickHandler) : this(sender, clickHandler)
			{
				vcClickEventHandler=new _CommandBarButtonEvents_ClickEventHandler(vcCommandBarButton_Click);
				btn.Click+=vcClickEventHandler;
			}
		}
	}
}
