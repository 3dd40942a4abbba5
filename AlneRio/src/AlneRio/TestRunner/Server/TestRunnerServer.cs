using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner.Server {
	/// <summary>
	/// The test process's side of the rendezvous: hands a ServerTestRunner to the add-in's
	/// TestRunnerManager and lives (the constructor blocks) while the manager renews its lease.
	/// </summary>
	public class TestRunnerServer {
		public TestRunnerServer(string managerUrl, string testRunnerConfigPath) {
			LifetimeServices.LeaseManagerPollTime = TimeSpan.FromSeconds(1);
			ChannelServices.RegisterChannel(TortaTec.Remoting.ChannelUtils.GetFullTcpChannel(), false);

			ITestRunnerManager manager = (ITestRunnerManager) Activator.GetObject(typeof(ITestRunnerManager), managerUrl);
			ServerTestRunner testRunner = new ServerTestRunner(testRunnerConfigPath);
			RemotingServices.Marshal(testRunner);
			ILease lease = (ILease) RemotingServices.GetLifetimeService(testRunner);
			lease.Register((ISponsor) manager);
			manager.SetTestRunner(testRunner);

			while (lease.CurrentState != LeaseState.Expired)
				Thread.Sleep(100);
		}
	}
}
