/*
 * Reports warnings by always writing the header to the IDE status bar, highlighted. When a body is
 * given, the full text also goes to a named output pane created on first use, and the status text
 * points there.
 */
using EnvDTE;
using System;

namespace AlneRio.Services
{
    public class WarningStatusListener : IWarningStatusListener
    {
        private DTE dte;
        private string paneName;
        private Window window;
        private OutputWindow outputWindow;

        public WarningStatusListener(DTE dte, string paneName)
        {
            this.dte = dte;
            this.paneName = paneName;
         
            // The Output tool window is looked up once at construction, and every Warn call reuses
            // it.
            window = dte.Windows.Item(Constants.vsWindowKindOutput);
            outputWindow = (OutputWindow)window.Object;
        }

        public void Warn(string header, string body)
        {       
            string status = header;

            if (body != null) 
            {
                OutputWindowPane pane = getOutputWindowPane(paneName);
                pane = getOutputWindowPane(paneName);
                // Clearing first makes the pane show only the latest warning.
                pane.Clear();
                pane.Activate();
                
                string output = status + Environment.NewLine + Environment.NewLine + body;
                pane.OutputString(output);
                
                status += " (see 'Output' window for details)";
            }
    
            dte.StatusBar.Text = status;
            dte.StatusBar.Highlight(true);    
   
        }

        /// <summary>
        /// Item throws when no pane has that name; the pane is then added, so later calls find it.
        /// </summary>
        private OutputWindowPane getOutputWindowPane(string name) 
        {
            try
            {
                return outputWindow.OutputWindowPanes.Item(name);
            }
            catch (Exception)
            {
                return outputWindow.OutputWindowPanes.Add(name);
            }
        }
    }
}
