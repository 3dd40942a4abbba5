// Stand-in for Silverlight's System.Windows.Application: only the members SilverlightExecute.ProxyApplication's files call.
using System;

namespace System.Windows
{
	public delegate void StartupEventHandler(object sender, StartupEventArgs e);

	public class Application
	{
		private UIElement rootVisual;

		public event StartupEventHandler Startup;
		public event EventHandler Exit;
		public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

		public UIElement RootVisual
		{
			get { return rootVisual; }
			set { rootVisual = value; }
		}

		/// <summary>Raised by SilverlightPlugin once the application's assemblies are loaded.</summary>
		internal void OnStartup()
		{
			if (Startup != null) Startup(this, new StartupEventArgs());
		}
	}
}
