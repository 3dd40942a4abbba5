/*
 * Lets a separately started test runner hand itself back to this process over .NET remoting.
 * GetUrl lazily opens a loopback TCP channel and publishes this manager at the given URI;
 * SetTestRunner then stores the runner, and WaitForTestRunner polls for it. A stored runner counts
 * as alive only while its remoting lease has not expired: GetTestRunner drops it otherwise, and
 * Renewal extends that one lease and no other.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Diagnostics;
using System.Collections;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner.Client {
	public class TestRunnerManager : MarshalByRefObject, ITestRunnerManager, IDisposable, ISponsor {
		private string uri;
		private IChannel channel;
		private ITestRunner theTestRunner;

		public TestRunnerManager(string uri) {
			this.uri = uri;
		}

		/// <summary>
		/// The field is reset only if unregistering succeeded, so a later GetUrl then builds and
		/// registers a fresh channel.
		/// </summary>
		public void Dispose() {
			try {
				ChannelServices.UnregisterChannel(channel);
				channel = null;
			}
			catch (Exception e) {
				Debug.WriteLine(e, "StopListening");
			}
		}

		/// <summary>
		/// Null gives this published object an unlimited lease, so the runner can call back for as
		/// long as this process lives.
		/// </summary>
		public override object InitializeLifetimeService() {
			return null;
		}

		public string GetUrl() {
			if (channel == null) {
				// Port 0 lets the system pick a free port, and bindTo keeps the channel on
				// loopback. Channel creation, registration and publishing of this object happen
				// only on the first call.
				IDictionary channelProps = new Hashtable();
				channelProps["name"] = "";
				channelProps["port"] = 0;
				channelProps["bindTo"] = "127.0.0.1";
				channelProps["priority"] = "2";
				channel = TortaTec.Remoting.ChannelUtils.GetFullTcpChannel(channelProps);
				ChannelServices.RegisterChannel(channel);
				RemotingServices.Marshal(this, uri);
			}
			IChannelReceiver receiver = (IChannelReceiver) channel;
			return receiver.GetUrlsForUri(uri)[0];
		}

		public void SetTestRunner(ITestRunner runner) {
			try {
				theTestRunner = runner;
			}
			catch (Exception e) {
				Trace.WriteLine(e);
			}
		}

		/// <summary>
		/// Reads through GetTestRunner so that a runner with an expired lease is discarded. If the
		/// first wait gives nothing, it waits once more, so the call can take about twice span
		/// before returning null.
		/// </summary>
		public ITestRunner WaitForTestRunner(TimeSpan span) {
			waitForTestRunner(span);
			ITestRunner localTestRunner = GetTestRunner();
			if (localTestRunner == null) {
				waitForTestRunner(span);
				localTestRunner = GetTestRunner();
			}
			return localTestRunner;
		}

		private void waitForTestRunner(TimeSpan timeOut) {
			// Checks every 100 ms and returns as soon as a runner is set, or silently after the
			// time-out.
			for (DateTime startTime = DateTime.Now; DateTime.Now < startTime+timeOut; System.Threading.Thread.Sleep(100))
				if (theTestRunner != null) return;
		}

		public ITestRunner GetTestRunner() {
			if (GetActiveLease() == null)
				theTestRunner = null;
			return theTestRunner;
		}


		/// <summary>
		/// Grants two more seconds only when the lease asking is the current runner's lease,
		/// compared by object URI. Any other lease gets zero and is not extended.
		/// </summary>
		public TimeSpan Renewal(ILease lease) {
			TimeSpan renewal;
			ILease activeLease = GetActiveLease();
			string callingLeaseUri = RemotingServices.GetObjectUri((MarshalByRefObject) activeLease);
			string leaseUri = RemotingServices.GetObjectUri((MarshalByRefObject) lease);
			if (callingLeaseUri == leaseUri) 
				renewal = TimeSpan.FromSeconds(2);
			else 
				renewal = TimeSpan.Zero;
			return renewal;
		}

		/// <summary>
		/// Null when no runner is set, when the runner has no lease or an expired one, or when
		/// querying it throws.
		/// </summary>
		private ILease GetActiveLease() {
			ILease activeLease = null;
			try {
				if (theTestRunner != null) {
					activeLease = ((MarshalByRefObject) theTestRunner).GetLifetimeService() as ILease;
					if (activeLease != null && activeLease.CurrentState == LeaseState.Expired)
						activeLease = null;
				}
			}
			catch (Exception) {
			}
			return activeLease;
		}
	}
}
