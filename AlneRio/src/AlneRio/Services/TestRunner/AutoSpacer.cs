/*
 * Decides when to emit spacers between output groups: InvisibleBreak starts a new group, the first
 * OutputString in each group raises OutputSpacer, and Dispose raises a closing one if any was
 * raised. E.g. OutputString, OutputString, InvisibleBreak, OutputString gives two spacers, then
 * Dispose a third.
 */
using System;

namespace AlneRio.Services.TestRunner {
	public class AutoSpacer : IDisposable {
		int invisibleBreakCount = 1; // always need the first spacer
		int lastInvisibleBreak  = 0;
		int spacerCount         = 0;

		public event EventHandler OutputSpacer;

		public int SpacerCount {
			get { return spacerCount; }
		}

		#region IDisposable

		public virtual void Dispose() {
			// lastInvisibleBreak stays 0 until the first spacer, so output with no text gets no
			// closing spacer.
			if (lastInvisibleBreak > 0)
				outputSpacer();
		}

		#endregion

		public void OutputString() {
			if (invisibleBreakCount != lastInvisibleBreak)
				outputSpacer();
		}

		public void InvisibleBreak() {
			invisibleBreakCount++;
		}

		private void outputSpacer() {
			lastInvisibleBreak = invisibleBreakCount;
			spacerCount++;
			OnOutputSpacer(EventArgs.Empty);
		}

		/// <summary>Fires the OutputSpacer event.</summary>
		protected virtual void OnOutputSpacer(EventArgs e) {
			if (OutputSpacer != null)
				OutputSpacer(this, e);
		}
	}
}
