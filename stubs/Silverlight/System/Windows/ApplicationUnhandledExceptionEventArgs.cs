// Stand-in for Silverlight's System.Windows.ApplicationUnhandledExceptionEventArgs: only what SilverlightExecute.ProxyApplication's files use (the type itself).
using System;

namespace System.Windows
{
	public class ApplicationUnhandledExceptionEventArgs : EventArgs
	{
	}
}
