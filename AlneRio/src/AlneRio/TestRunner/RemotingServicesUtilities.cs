/*
 * Keeps one lazily registered TCP remoting channel per process and publishes objects on it under
 * unique URIs, returning a URL others can connect to.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;

namespace AlneRio.TestRunner
{
	class RemotingServicesUtilities
	{
		private static TcpChannel channel = null;

		internal static TcpChannel EnsureChannelRegistered() {
			if (channel == null) {
				channel = TortaTec.Remoting.ChannelUtils.GetFullTcpChannel();
				ChannelServices.RegisterChannel(channel);
			}
			return channel;
		}

		internal static string GetUrl(MarshalByRefObject ob) {
			TcpChannel channel = EnsureChannelRegistered();
			// A fresh GUID for each call gives every published object its own URI.
			string key = Guid.NewGuid().ToString();
			RemotingServices.Marshal(ob, key);
			return channel.GetUrlsForUri(key)[0];
		}
	}
}
