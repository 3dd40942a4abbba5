/*
 * Runs the downloader against a local TCP listener installed as the default web proxy, so each
 * request arrives at serve with its full URL and gets a canned answer picked by how that URL ends.
 * The constructor starts the listener and its background thread before swapping the proxy. Dispose
 * restores the saved proxy and stops the listener, which ends the serving loop. requested keeps
 * the URLs in arrival order, which the first test compares exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AlneRio.Services.Reflector;
using Xunit;

namespace AlneRio.Tests.Reflector
{
	/// <summary>
	/// The add-in's Downloader and WebDownload getting Reflector: the version file, then the file it names. The machine's
	/// proxy setting points at a server on the loopback address, which answers instead of the Internet.
	/// </summary>
	public class DownloaderTests : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system choose a free port, read back from LocalEndpoint when the proxy
		/// address is built.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		/// <summary>
		/// Captured before the constructor replaces it, so Dispose can put it back.
		/// </summary>
		private readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
		private readonly List<string> requested = new List<string>();
		private readonly byte[] zip = Encoding.ASCII.GetBytes("PK not really a zip, but bytes to download");

		public DownloaderTests()
		{
			listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port);
		}

		public void Dispose()
		{
			WebRequest.DefaultWebProxy = savedProxy;
			listener.Stop();
		}

		/// <summary>A proxy that answers itself: Reflector.version names the zip, and the zip.</summary>
		private void serve()
		{
			// Stopping the listener in Dispose makes AcceptTcpClient throw, and the two catches
			// end the loop quietly.
			try
			{
				while (true)
					using (TcpClient client = listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						// Through a proxy the request line reads "GET <absolute URL> HTTP/1.1", so
						// the second space-separated field is the whole address.
						string url = reader.ReadLine().Split(' ')[1];
						// Headers are skipped up to the blank line that ends them; a GET sends no
						// body to read.
						while (reader.ReadLine().Length > 0) { }
						lock (requested) requested.Add(url);
						byte[] body = url.EndsWith("/Reflector.version")
							? Encoding.ASCII.GetBytes("7.0.0.0\r\n7.0\r\nhttp://download.example/Reflector.zip?client={Client}&version={Version}\r\n")
							: url.EndsWith("/large") ? new byte[5000] : zip;
						// "/missing" is not found; "/broken" sends a chunk that is not one
						string status = url.EndsWith("/missing") ? "404 Not Found" : "200 OK";
						// The broken case declares chunked encoding, then sends one valid
						// five-byte chunk followed by text that is no chunk size, so the client's
						// read fails partway through the body.
						string length = url.EndsWith("/broken") ? "Transfer-Encoding: chunked" : "Content-Length: " + body.Length;
						if (url.EndsWith("/broken")) body = Encoding.ASCII.GetBytes("5\r\nbytes\r\nnot a chunk\r\n");
						// Connection: close and disposing the client after each answer make every
						// request use its own connection.
						byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + length + "\r\nConnection: close\r\n\r\n");
						stream.Write(head, 0, head.Length);
						stream.Write(body, 0, body.Length);
					}
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		[Fact]
		public void Download_ReadsTheVersionFileThenDownloadsTheFileItNamesForThisClient()
		{
			Downloader downloader = new Downloader("AlneRio.Net", "3.0");
			byte[] downloaded = null;
			downloader.DownloadCompleted += delegate(byte[] data) { downloaded = data; };

			downloader.Download();

			Assert.Equal("7.0.0.0", downloader.Version);
			// The version file's third line is the download address; its {Client} and {Version}
			// are filled from the Downloader's constructor arguments.
			Assert.Equal(new string[] { "http://reflector.red-gate.com/Reflector.version", "http://download.example/Reflector.zip?client=AlneRio.Net&version=3.0" }, requested.ToArray());
			Assert.Equal(zip, downloaded);
		}

		/// <summary>Runs a download on its own thread; false when it is still waiting after 20 s.</summary>
		private bool downloadEnds(ThreadStart download)
		{
			Thread thread = new Thread(download) { IsBackground = true };
			thread.Start();
			// Join gives false after 20 000 ms, so a hanging download fails the test instead of
			// blocking the run.
			return thread.Join(20000);
		}

		[Fact]
		public void Download_AFailedResponseOrReadIsReportedAndReturnsNoData()
		{
			foreach (string url in new string[] { "http://download.example/missing", "http://download.example/broken" })
			{
				WebDownload download = new WebDownload();
				Exception failure = null;
				// Starts non-null so the null assertion shows that Download itself returned null.
				byte[] data = new byte[0];

				Assert.True(downloadEnds(delegate { data = download.Download(url, null, delegate(Exception ex) { failure = ex; }); }), url);
				Assert.True(failure != null, url);
				Assert.Null(data);
			}
		}

		[Fact]
		public void CancelDownload_EndsTheDownloadWithNoData()
		{
			WebDownload download = new WebDownload();
			byte[] data = new byte[0];

			// The progress delegate cancels on its first call, while the 5000-byte body is being
			// read; Download must then end in time and return null.
			Assert.True(downloadEnds(delegate { data = download.Download("http://download.example/large", delegate { download.CancelDownload(); }, null); }));
			Assert.Null(data);
		}
	}
}
