/*
 * Reads the CommandBars property from a DTE object and wraps the result with OCommandBars or
 * VCommandBars. The first wrapper whose TryWrap returns non-null wins, and an ApplicationException
 * is thrown when neither does.
 */
using System;
using EnvDTE;

namespace TortaTec.ManagedAddIns.CommandBars
{
	/// <summary>
	/// Summary description for CommandBarsFactory.
	/// </summary>
	internal class CommandBarsFactory
	{
		public static ICommandBars Wrap(DTE dte)
		{
			object commandBarsObject=getCommandBars(dte);
			ICommandBars ocCommandBars=OCommandBars.TryWrap(commandBarsObject);
			if(ocCommandBars!=null)
				return ocCommandBars;

			ICommandBars vcCommandBars=VCommandBars.TryWrap(commandBarsObject);
			if(vcCommandBars!=null)
				return vcCommandBars;

			throw new System.ApplicationException("Not of supported CommandBars type");
		}

		private static object getCommandBars(DTE dte)
		{
			// The property is read through reflection on the _DTE interface type, so the value
			// arrives as a plain object that the two TryWrap calls then test by type.
			return typeof(_DTE).GetProperty("CommandBars").GetValue(dte, null);
		}
	}
}
