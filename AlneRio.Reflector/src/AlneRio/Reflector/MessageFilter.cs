/*
 * Installs itself as the COM message filter of the calling thread when constructed, and puts the
 * previous filter back on Dispose, so it is meant to bracket a span of COM calls with a using
 * block. Inside that span, incoming calls get 0, rejected calls of type 2 get 99 and all other
 * rejected calls get -1, and pending messages get 2.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AlneRio.Reflector {

	internal class MessageFilter : IOleMessageFilter, System.IDisposable {

		[DllImport("Ole32.dll")]
		private static extern int CoRegisterMessageFilter(
			IOleMessageFilter newfilter,
			out IOleMessageFilter oldfilter); 

		private IOleMessageFilter oldfilter;

		public MessageFilter() {
			CoRegisterMessageFilter(this, out oldfilter);
		}

		public void Dispose() {
			CoRegisterMessageFilter(oldfilter, out oldfilter);
		}

		int IOleMessageFilter.HandleInComingCall(
			int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) {
			Debug.WriteLine("IOleMessageFilter::HandleInComingCall");
			return 0;
		}

		int IOleMessageFilter.RetryRejectedCall(
			IntPtr hTaskCallee, int dwTickCount, int dwRejectType) {
			Debug.WriteLine("IOleMessageFilter::RetryRejectedCall");
			if (dwRejectType == 2) {
				Debug.WriteLine("Retry call later");
				return 99;
			}
			return -1;
		}

		int IOleMessageFilter.MessagePending(
			IntPtr hTaskCallee, int dwTickCount, int dwPendingType) {
			Debug.WriteLine("IOleMessageFilter::MessagePending");
			return 2;
		}
	}
}
