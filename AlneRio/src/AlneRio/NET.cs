using System.Diagnostics;
using TortaTec.ManagedAddIns;

namespace AlneRio
{
	public class NET : ManagedAddIn
	{
		public NET()
		{			
			// If JetBrains ReSharper is running we can't use its shell trace listener
			// to log output to the VS Output Window, we must use DefaultTraceListener 
			// instead.

			string reSharperListener = "JetBrains.Application.ShellTraceListener";
			string defaultListener = "System.Diagnostics.DefaultTraceListener";

			if (isListenerActive(reSharperListener) && !isListenerActive(defaultListener))
			{
				DefaultTraceListener listener = new DefaultTraceListener();
				listener.AssertUiEnabled = false;
				Trace.Listeners.Add(listener);
				Trace.WriteLine("Reactivated DefaultTraceListener.");
			}
		}

		static bool isListenerActive(string fullName)
		{
			foreach (TraceListener listener in Trace.Listeners)
				if (listener.GetType().FullName == fullName)
					return true;

			return false;
		}
	}		
}
