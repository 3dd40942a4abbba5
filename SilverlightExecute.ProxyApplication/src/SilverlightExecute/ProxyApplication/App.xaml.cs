/*
 * Silverlight application whose constructor wires its lifecycle events and whose startup shows a
 * Page, which then registers the scriptable test entry points once it has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SilverlightExecute.ProxyApplication
{
    public class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            // The exit and unhandled-exception handlers below are empty, so exceptions are not
            // marked handled here.
            this.UnhandledException += this.Application_UnhandledException;

        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new Page();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
        }
    }
}
