/*
 * Handles the command that aborts a running test pass. Both methods resolve VSTestRunner from the
 * component's site on each call. The command is shown and enabled only while tests run, and is
 * invisible otherwise.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using EnvDTE;
using AlneRio.Services.TestRunner;

namespace AlneRio.Services.Commands
{
	public class AbortCommandTarget: Component, IDTCommandTarget
	{
		/// <summary>
		/// Called when visual studio needs to determine the status of the abort
		/// command target.
		/// </summary>
		public void QueryStatus( string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText )
		{
			VSTestRunner testRunner = (VSTestRunner)GetService( typeof( VSTestRunner ) );
			StatusOption = testRunner.IsTesting ? vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled : vsCommandStatus.vsCommandStatusInvisible;
		}

		public void Exec( string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled )
		{
			VSTestRunner testRunner = (VSTestRunner)GetService( typeof( VSTestRunner ) );
			if( testRunner.IsTesting )
				testRunner.Abort();
			// The command is marked handled even when no test was running.
			handled = true;
		}
	}
}
