// Stand-in for Silverlight's System.Windows.StartupEventArgs: only what SilverlightExecute.ProxyApplication's files use (the type itself).
using System;

namespace System.Windows
{
	public sealed class StartupEventArgs : EventArgs
	{
	}
}
