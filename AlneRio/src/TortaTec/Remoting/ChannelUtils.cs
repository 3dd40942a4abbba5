using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;

namespace TortaTec.Remoting {
	internal class ChannelUtils {

		public static TcpChannel GetFullTcpChannel() {
			IDictionary properties = new Hashtable();
			properties["name"] = "";
			properties["port"] = 0;
			properties["bindTo"] = "127.0.0.1";

			return GetFullTcpChannel(properties);
		}

		/// <summary>
		/// Gets a full-level TCP channel with the specified properties, listening on the loopback address only.
		/// </summary>
		public static TcpChannel GetFullTcpChannel(IDictionary properties) {
			properties["bindTo"] = "127.0.0.1";

			// Build a binary client sink provider
			IClientChannelSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
			
			// Build a binary formatter sink provider - with full-level deserialization filter (remote events)
			BinaryServerFormatterSinkProvider sinkProvider;
			try {
				IDictionary props = new Hashtable();
				props["typeFilterLevel"] = "Full";
				ICollection providerData = new ArrayList();
				sinkProvider = new BinaryServerFormatterSinkProvider(props, providerData);
			} catch (System.Runtime.Remoting.RemotingException) {
				// This fails for CLR 1.0 so we fall back to the default provider
				sinkProvider = new BinaryServerFormatterSinkProvider();
			}
			
			// Build the channel
			TcpChannel channel = new TcpChannel(properties, clientSinkProvider, sinkProvider);

			// Return the channel
			return channel;
		}

		/// <summary>
		/// Gets a full-level HTTP channel with the specified properties, listening on the loopback address only.
		/// </summary>
		public static HttpChannel GetFullHttpChannel(IDictionary properties) {
			properties["bindTo"] = "127.0.0.1";
			// Build a soap client sink provider
			IClientChannelSinkProvider clientSinkProvider = new SoapClientFormatterSinkProvider();
			
			// Build a soap formatter sink provider with full-level deserialization filter (remote events)
			SoapServerFormatterSinkProvider sinkProvider;
			try {
				IDictionary props = new Hashtable();
				props["typeFilterLevel"] = "Full";
				ICollection providerData = new ArrayList();
				sinkProvider = new SoapServerFormatterSinkProvider(props, providerData);
			} catch (System.Runtime.Remoting.RemotingException) {
				sinkProvider = new SoapServerFormatterSinkProvider();
			}
			
			// Build the channel
			HttpChannel channel = new HttpChannel(properties, clientSinkProvider, sinkProvider);

			// Return the channel
			return channel;
		}
	}
}
