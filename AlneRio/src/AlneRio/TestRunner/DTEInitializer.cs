/*
 * Makes the host's DTE automation object available inside another AppDomain. The COM IUnknown
 * pointer is passed across the domain boundary, turned back into an object there, stored as the
 * domain's "DTE" data, and handed to the test host framework initializer. Dispose tears this down
 * again.
 */
using System;
using EnvDTE;
using System.Runtime.InteropServices;
using VSLangProj;

namespace AlneRio.TestRunner {
	public class DTEInitializer : IDisposable {
		private RemoteDTEInitializer remoteDTEInit;

		public DTEInitializer(IServiceProvider serviceProvider, AppDomain domain) { 
			object comObject = tryGetDTE(serviceProvider);
			// Without a DTE nothing is created, and Dispose then does nothing.
			if (comObject != null) {
				IntPtr pUnk = Marshal.GetIUnknownForObject(comObject);
				Type remoteType = typeof(RemoteDTEInitializer);
				remoteDTEInit = (RemoteDTEInitializer) domain.CreateInstanceFromAndUnwrap(remoteType.Assembly.CodeBase, remoteType.FullName);
				remoteDTEInit.SetUp(pUnk);
				// Releases the reference taken by GetIUnknownForObject; the other domain holds its
				// own wrapper by then.
				Marshal.Release(pUnk);
			}
		}

		public void Dispose() {
			if (remoteDTEInit != null)
				remoteDTEInit.TearDown();
		}

		private static object tryGetDTE(IServiceProvider serviceProvider) {
			try {
				if (serviceProvider == null) return null;
				return getDTE(serviceProvider);
			}
			catch {
				return null;
			}
		}

		private static object getDTE(IServiceProvider serviceProvider) {
			return serviceProvider.GetService(typeof(EnvDTE.DTE));
		}
	}

	public class RemoteDTEInitializer : MarshalByRefObject {
		private object dte;

		public void SetUp(IntPtr pUnk) {
			this.dte = Marshal.GetObjectForIUnknown(pUnk);
			AppDomain.CurrentDomain.SetData("DTE", this.dte);
			RemoteTestHostFrameworkInitializer.TryInit(this.dte);
		}

		public void TearDown() {
			// Releases the wrapper made in SetUp and clears the domain data, so SetUp must have
			// run first.
			Marshal.ReleaseComObject(this.dte);
			AppDomain.CurrentDomain.SetData("DTE", null);
		}
	}
}
