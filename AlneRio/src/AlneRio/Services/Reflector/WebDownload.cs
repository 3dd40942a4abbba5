/*
 * Downloads the bytes at a URL through an asynchronous request and a chain of reads on callback
 * threads, while the calling thread blocks on the shared ManualResetEvent. Download packs the
 * request, callbacks and buffers into a DownloadInfo and starts the response. onResponseCallback
 * picks a buffer and starts the first read. onReadCallBack stores each chunk and schedules the
 * next read until end of stream, cancellation or a reported error sets the event. Download then
 * returns the bytes, or null when cancelled or failed.
 */
#region Using dirctives
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Net;
#endregion

namespace AlneRio.Services.Reflector {
    /// <summary>
    /// Delegate to report progress of Download Operation
    /// </summary>
    public delegate void DownloadProgressHandler(int bytesRead, int totalBytes);
    public delegate void DownloadCompleteHandler(byte[] dataDownloaded);
    public delegate void DownloadExceptionHandler(Exception ex);

    public class WebDownload {
        #region Private variables

        private const int BUFFER_SIZE = 1024;
         private bool isCancelled;

        #endregion

        #region Public Methods

        /// <summary>
        /// Downloads data from the URL specified
        /// </summary>
        /// <param name="url">url to download data from</param>
        /// <param name="progressCallback">progress reporting callback</param>
        /// <param name="exceptionCallback">exception reporting callback</param>
        public byte[] Download(string url, DownloadProgressHandler progressCallback, DownloadExceptionHandler exceptionCallback) {
            // Reset the event
            manualResetEvent.Reset();
            // The event and this flag are instance state, so both are reset here before an
            // instance runs its next download.
            isCancelled = false;

            Uri filenameUri = new Uri(url);
            WebRequest Request = WebRequest.Create(filenameUri);

			DownloadInfo info = new DownloadInfo();
			info.Request = Request;
			info.ProgressCallback += progressCallback;
			info.ExceptionCallback += exceptionCallback;

            IAsyncResult r = Request.BeginGetResponse(
                new AsyncCallback(onResponseCallback), info);

            // Blocks until a callback sets the event at end of stream, on cancellation or after an
            // exception is handed to the exception callback.
            manualResetEvent.WaitOne();

			if (isCancelled || info.failed) {
				return null;
			}

			if (info.useFastBuffers) {
				return info.dataBufferFast;
			} else {
				// Without Content-Length the bytes are held boxed in an ArrayList, so each one is
				// unboxed back into a plain array; 3000 bytes could arrive as reads of 1024, 1024
				// and 952.
				byte[] b = new byte[info.dataBufferSlow.Count];
				for (int i = 0; i < info.dataBufferSlow.Count; i++) {
					b[i] = (byte)info.dataBufferSlow[i];
				}
				return b;
			}
		}

		public void CancelDownload() {
			// The flag is only checked at the start of each read callback, so the response wait
			// and any read in progress still complete before the stream is closed and the event is
			// set.
			isCancelled = true;
		}

		private void onResponseCallback(IAsyncResult ar){
			DownloadInfo streamInfo = (DownloadInfo) ar.AsyncState;
			try {
				WebRequest request = streamInfo.Request;
				WebResponse response = request.EndGetResponse(ar);
				string len = response.Headers["Content-Length"];
				if (len != null) {
					// Content-Length sizes the fast buffer exactly, and each chunk is copied into
					// it at offset bytesProcessed.
					streamInfo.dataLength = Convert.ToInt32(len);
					streamInfo.dataBufferFast = new byte[streamInfo.dataLength];
				} else {
					streamInfo.useFastBuffers = false;
					streamInfo.dataBufferSlow = new ArrayList(BUFFER_SIZE);
				}

				Stream responseStream = response.GetResponseStream();
				streamInfo.ResponseStream = responseStream;

				IAsyncResult readResult = responseStream.BeginRead(
					streamInfo.BufferRead,0,BUFFER_SIZE,
					new AsyncCallback(onReadCallBack),streamInfo);
			} catch (Exception ex) {
				// With an exception callback, the failure is reported and the waiting caller is
				// released and returns null. Without one, the exception is rethrown on the
				// callback thread.
				if (streamInfo != null && streamInfo.ExceptionCallback != null) {
					streamInfo.ExceptionCallback(ex);
					streamInfo.failed = true;
					manualResetEvent.Set();
				} else {
					throw;
				}
			}
		}

		private void onReadCallBack(IAsyncResult asyncResult) {
			if (isCancelled) {
				((DownloadInfo) asyncResult.AsyncState).ResponseStream.Close();
				manualResetEvent.Set();
				return;
			}
			DownloadInfo streamInfo = (DownloadInfo) asyncResult.AsyncState;
			try {
				Stream responseStream = streamInfo.ResponseStream;
				int read = responseStream.EndRead(asyncResult);
				if (read > 0) {
					// Send notification at starting
					if (streamInfo.bytesProcessed == 0 && streamInfo.ProgressCallback != null)
						streamInfo.ProgressCallback(0,streamInfo.dataLength);
					if (streamInfo.useFastBuffers) {
						Array.Copy(streamInfo.BufferRead, 0, streamInfo.dataBufferFast,
							streamInfo.bytesProcessed, read);
					} else {
						for (int i = 0; i < read; i++) {
							streamInfo.dataBufferSlow.Add(streamInfo.BufferRead[i]);
						}
					}
					streamInfo.bytesProcessed += read;
					// send notification
					if (streamInfo.ProgressCallback != null) 
						streamInfo.ProgressCallback(streamInfo.bytesProcessed, 
							streamInfo.dataLength);

					// Get the next data chunk
					IAsyncResult ar = responseStream.BeginRead(
						streamInfo.BufferRead, 0, BUFFER_SIZE, 
						new AsyncCallback(onReadCallBack), streamInfo);
				} else {
					// end of file reached, close and set event
					responseStream.Close();
					manualResetEvent.Set();
				}
			} catch (Exception ex) {
				if (streamInfo != null && streamInfo.ExceptionCallback != null) {
					streamInfo.ExceptionCallback(ex);
					streamInfo.ResponseStream.Close();
					streamInfo.failed = true;
					manualResetEvent.Set();
				} else {
					throw;
				}
			}
		}
		#endregion

		public ManualResetEvent manualResetEvent = new ManualResetEvent(false);
	}
}
