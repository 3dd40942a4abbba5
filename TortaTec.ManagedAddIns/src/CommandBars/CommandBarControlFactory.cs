/*
 * Turns an untyped command bar control into an ICommandBarControl by trying
 * OCommandBarControl.TryWrap first and VCommandBarControl.TryWrap second.
 */
using System;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for CommandBarControlFactory.
	/// </summary>
	internal class CommandBarControlFactory
	{
		public static ICommandBarControl Wrap(object control)
		{
			ICommandBarControl ctrl=OCommandBarControl.TryWrap(control);
			if(ctrl!=null)
				return ctrl;

			ctrl=VCommandBarControl.TryWrap(control);
			if(ctrl!=null)
				return ctrl;

			// Both TryWrap calls return null for objects they cannot wrap, so falling through to
			// here means neither wrapper accepted the control.
			throw new System.ApplicationException("Not supported CommandBarControl type");
		}
	}
}
