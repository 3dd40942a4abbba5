/*
 * Turns an untyped command bar object into an ICommandBar by trying OCommandBar.TryWrap first and
 * VCommandBar.TryWrap second.
 */
using System;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for CommandBarFactory.
	/// </summary>
	internal class CommandBarFactory
	{
		public static ICommandBar Wrap(object commandBarObject)
		{
			ICommandBar ocCommandBar=OCommandBar.TryWrap(commandBarObject);
			if(ocCommandBar!=null)
				return ocCommandBar;

			ICommandBar vcCommandBar=VCommandBar.TryWrap(commandBarObject);
			if(vcCommandBar!=null)
				return vcCommandBar;

			// Reached only when both TryWrap calls returned null, meaning the object is neither
			// kind of CommandBar.
			throw new System.ApplicationException("Not of supported CommandBar type");
		}
	}
}
