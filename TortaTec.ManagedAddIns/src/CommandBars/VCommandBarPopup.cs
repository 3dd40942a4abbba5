/*
 * Adds to the Visual Studio control wrapper the popup's own CommandBar, wrapped in a new
 * VCommandBar on each read. ApplicationException is thrown when no popup is wrapped.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for VCommandBarPopup.
	/// </summary>
	internal class VCommandBarPopup :VCommandBarControl, ICommandBarPopup
	{
		private CommandBarPopup _vcCommandBarPopup;
		public VCommandBarPopup(CommandBarPopup commandBarPopup) : base (commandBarPopup)
		{
			_vcCommandBarPopup = commandBarPopup;
		}

		public ICommandBar CommandBar
		{
			get
			{
				if(_vcCommandBarPopup!=null)
					return new VCommandBar(_vcCommandBarPopup.CommandBar);
				else
					throw new System.ApplicationException();
			}
		}

	}
}
