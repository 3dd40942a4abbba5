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

			string rsharp = "JetBrains.Application.ShellTraceListener";
			string defaul = "System.Diagnostics.DefaultTraceListener";

			if (isListenerActive(rsharp) && !isListenerActive(defaul))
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
