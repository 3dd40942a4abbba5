/*
 * Activates each listed window kind, then returns focus to the window that was active;
 * EnsureActive does this only on its first call and returns true just then.
 */
using EnvDTE;

namespace AlneRio.Services.TestRunner {
	class WindowActivator {
		private DTE dte;
		private string[] windowKinds;
		private bool isActive = false;

		public WindowActivator(DTE dte, string[] windowKinds) {
			this.dte = dte;
			this.windowKinds = windowKinds;
		}

		public bool EnsureActive() {
			if (isActive)
				return false;
			this.activateWindows();
			isActive = true;
			return true;
		}

		private void activateWindows() {
			var activeWindow = dte.ActiveWindow;
			foreach (string windowKind in windowKinds) {
				var win = dte.Windows.Item(windowKind);
				win.Activate();
			}
			activeWindow.Activate();
		}
	}
}
