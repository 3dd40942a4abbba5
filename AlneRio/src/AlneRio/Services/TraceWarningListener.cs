/*
 * Forwards each warning text unchanged to an ITraceListener, passing "WARNING" as the second
 * argument instead of adding a prefix.
 */
using AlneRio.TestRunner.Framework;

namespace AlneRio.Services
{
	public class TraceWarningListener : IWarningListener
	{
		private ITraceListener traceListener;

		public TraceWarningListener(ITraceListener traceListener)
		{
			this.traceListener = traceListener;
		}

		public void WriteLine(string text)
		{
			traceListener.WriteLine(text, "WARNING");
		}
	}
}
