using System;
using System.Runtime.Remoting;

namespace TortaTec.Remoting {
	/// <summary>
	/// An object handed by reference to another process or AppDomain (a listener of a test run).
	/// It stays reachable as long as it is in use, and Dispose disconnects it, so remote
	/// callers can't reach it any more and its remoting identity is freed.
	/// </summary>
	public class DisposableByRefObject : MarshalByRefObject, IDisposable {
		private bool disposed;

		/// <summary>
		/// No lease: the owner decides the lifetime by calling Dispose.
		/// </summary>
		public override object InitializeLifetimeService() {
			return null;
		}

		public void Dispose() {
			if (disposed) return;
			disposed = true;
			RemotingServices.Disconnect(this);
			GC.SuppressFinalize(this);
		}
	}
}
