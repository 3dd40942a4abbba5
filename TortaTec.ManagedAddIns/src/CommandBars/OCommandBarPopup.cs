/*
 * Adds to the Office control wrapper the popup's own CommandBar, wrapped in a new OCommandBar on
 * each read. ApplicationException is thrown when no popup is wrapped.
 */
using System;
using Microsoft.Office.Core;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for OCommandBarPopup.
	/// </summary>
	internal class OCommandBarPopup :OCommandBarControl, ICommandBarPopup
	{
		private CommandBarPopup _ocCommandBarPopup;
		public OCommandBarPopup(CommandBarPopup commandBarPopup) : base (commandBarPopup)
		{
			_ocCommandBarPopup = commandBarPopup;
		}

		public ICommandBar CommandBar
		{
			get
			{
				if(_ocCommandBarPopup!=null)
					return new OCommandBar(_ocCommandBarPopup.CommandBar);
				else
					throw new System.ApplicationException();
			}
		}

	}
}
