/*
 * Command that opens the help page in a new browser window through the IDE's item operations; it
 * is always enabled.
 */
using System;
using EnvDTE;
using System.ComponentModel;
using System.Diagnostics;

namespace AlneRio.Services.Commands
{
    public class HelpCommandTarget : Component, IDTCommandTarget
    {
        #region IDTCommandTarget Members

        /// <summary>
        /// Any exception, whether from the service lookup or the navigation, is only written to
        /// debug output and does not escape into the IDE.
        /// </summary>
        void IDTCommandTarget.Exec(string CmdName, EnvDTE.vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled)
        {
            try 
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                string url = "http://www.product-help.example/addinhelp.htm";
                dte.ItemOperations.Navigate(url, vsNavigateOptions.vsNavigateOptionsNewWindow);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        void IDTCommandTarget.QueryStatus(string CmdName, EnvDTE.vsCommandStatusTextWanted NeededText, ref EnvDTE.vsCommandStatus StatusOption, ref object CommandText)
        {
            StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
        }

        #endregion       
    }
}
