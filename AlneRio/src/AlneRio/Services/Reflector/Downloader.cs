/*
 * Fetches a remote version file, then downloads the file it points to and reports the result
 * through events. Download first calls DownloadInfo, which reads three lines into version,
 * version2 and a URL template whose {Client} and {Version} placeholders are filled from the
 * constructor arguments. A non-empty URL is then fetched by a WebDownload that receives the
 * progress and failure handlers, and the bytes go to DownloadCompleted. CancelDownload acts on
 * that same WebDownload instance.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;

namespace AlneRio.Services.Reflector {
	public class Downloader {
		public event DownloadCompleteHandler DownloadCompleted;

		public event DownloadProgressHandler ProgressUpdated;

		public event DownloadExceptionHandler DownloadFailed;

		string url = "http://reflector.red-gate.com/Reflector.version";

		string clientName;
		string clientVersion;

		string version;
		string version2;
		string downloadUrl;
		
		
		public Downloader(string clientName, string clientVersion) {
			this.clientName = clientName;
			this.clientVersion = clientVersion;
		}

		public string DownloadUrl {
			get { return this.downloadUrl; }
		}

		public string Version {
			get { return this.version; }
		}

		public string Version2 {
			get { return this.version2; }
		}
		
		WebDownload webDownload;

		public void Download() {
			DownloadInfo();
			// A null or empty URL ends the call without raising DownloadCompleted.
			if (downloadUrl != null && downloadUrl.Length > 0) {
				webDownload = Utilities.CreateWebDownload();
				byte[] data = webDownload.Download(downloadUrl, ProgressUpdated, DownloadFailed);
				if (DownloadCompleted != null && data != null)
					DownloadCompleted(data);
			}
		}

		public void DownloadInfo() {
			using (WebClient webClient = Utilities.CreateWebClient()) {
				try {
					Stream stream = webClient.OpenRead(this.url);

					// Disposing the reader also closes the response stream returned by OpenRead.
					using (StreamReader reader = new StreamReader(stream)) {
						// Parse the contents of Reflector.version
						version = reader.ReadLine();
						version2 = reader.ReadLine();
						downloadUrl = reader.ReadLine();
						// Example: a template ending in {Client}/{Version} with clientName "X" and
						// clientVersion "1.0" ends in X/1.0.
						downloadUrl = downloadUrl.Replace("{Client}", clientName);
						downloadUrl = downloadUrl.Replace("{Version}", clientVersion);
					}
				}
				catch(WebException ex) {
					// With a subscriber the error is reported and swallowed; without one it is
					// rethrown to the caller.
					if (DownloadFailed != null) {
						DownloadFailed(ex);
						return;
					}
					throw;
				}
			}
		}

		public void CancelDownload() {
			// Before Download has created a WebDownload this does nothing.
			if (webDownload != null)
				webDownload.CancelDownload();
		}

		#region Utilities class
		public class Utilities {
			public static WebClient CreateWebClient() {
				return new WebClient();
			}

			public static WebDownload CreateWebDownload() {
				return new WebDownload();
			}
		}
		#endregion
	}
}
