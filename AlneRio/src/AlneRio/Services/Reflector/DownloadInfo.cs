#region Using dirctives
using System;
using System.IO;
using System.Collections;
using System.Net;
#endregion

namespace AlneRio.Services.Reflector {
	/// <summary>
	/// State of one WebDownload: the request, the callbacks, the response stream and the data read so far.
	/// The data goes to one array of the announced Content-Length (fast buffers) or, when the length
	/// is unknown, byte by byte to a list (slow buffers).
	/// </summary>
	public class DownloadInfo {
		private const int BUFFER_SIZE = 1024;

		public WebRequest Request;
		public DownloadProgressHandler ProgressCallback;
		public DownloadExceptionHandler ExceptionCallback;

		public bool useFastBuffers = true;
		public byte[] dataBufferFast;
		public ArrayList dataBufferSlow;

		/// <summary>Length announced by the response; -1 while unknown.</summary>
		public int dataLength = -1;
		public int bytesProcessed;
		/// <summary>Set when the response or a read failed; the download then returns no data.</summary>
		public bool failed;

		public Stream ResponseStream;
		public byte[] BufferRead = new byte[BUFFER_SIZE];
	}
}
