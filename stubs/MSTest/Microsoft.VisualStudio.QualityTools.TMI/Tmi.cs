// Stand-in for MSTest's test management interface (Microsoft.VisualStudio.QualityTools.TMI): only the members AlneRio.MSTestRunner calls.
using Microsoft.VisualStudio.TestTools.Common;

namespace Microsoft.VisualStudio.TestTools.TestManagement
{
	/// <summary>The test management a tip is built with; its warnings go to the handler given (may be null).</summary>
	public class Tmi : ITmi
	{
		public delegate void TmiWarningEventHandler(object sender, WarningEventArgs e);

		public Tmi(TmiWarningEventHandler warningHandler)
		{
			WarningHandler = warningHandler;
		}

		public TmiWarningEventHandler WarningHandler { get; private set; }
	}
}
