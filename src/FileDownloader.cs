/*
 * Downloads a file over HTTP, trying a list of URLs in turn until one succeeds. For files over 128
 * KB, with a completion callback and more than one thread, a DownloadSession first fetches byte
 * ranges in parallel into a preallocated file. If that fails, the same URL is retried through a
 * single WebClient. A failure there deletes the partial file and moves on to the next URL.
 * Progress and cancellation flow through the optional IRecord reporter, whose scope receives a
 * cancel callback. Inside a session, worker threads share a lock-guarded list of chunks; they
 * claim free chunks or split the largest unfinished one, and the first real error cancels them
 * all.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

public class FileDownloader
{
	readonly IWebProxy _proxy;

	public FileDownloader(IWebProxy proxy = null)
	{
		_proxy = proxy;
	}


	public DownloadSession CreateSession(string url, string fileName, long fileLength)
	{
		TryEnableTLS12();
		return new DownloadSession(url, fileName, fileLength, _proxy);
	}

	/// <summary>
	/// Sends a HEAD request and returns the reported Content-Length, with finalURL set to the
	/// address after redirects. Any failure returns -1, and finalURL is null unless a response
	/// object was obtained.
	/// </summary>
	public long GetContentLength(string url, out string finalURL)
	{
		HttpWebResponse resp = null;
		try
		{
			var wr = WebRequest.Create(url) as HttpWebRequest;
			if (_proxy != null)
				wr.Proxy = _proxy;
			wr.Method = "HEAD";
			resp = wr.GetResponse() as HttpWebResponse;
			finalURL = resp.ResponseUri.ToString();
			var size = resp.ContentLength;
			resp.Close();
			return size;
		}
		catch
		{
			if (resp != null)
			{
				finalURL = resp.ResponseUri.ToString();
				resp.Close();
			}
			else
				finalURL = null;
			return -1;
		}
	}

	void TryEnableTLS12()
	{
		// Adds TLS 1.2 only when the process still uses exactly the SSL3 plus TLS 1.0 combination;
		// any other setting is left as it is.
		if (ServicePointManager.SecurityProtocol == (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
		{
			try
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
			catch
			{

			}
		}
	}

	public WebClient CreateWebClient()
	{
		WebClient client = new WebClient();
		TryEnableTLS12();
		if (_proxy != null)
			client.Proxy = _proxy;
		return client;
	}

	public delegate void CompletionCallback(string fileName);

	/// <summary>
	/// A MaxThreads of zero or less means no per-URL limit, while a positive value caps
	/// nominalThreads.
	/// </summary>
	public struct DownloadUrl
	{
		public string Url;
		public int MaxThreads;

		public override string ToString()
		{
			return Url;
		}

		public static DownloadUrl[] Single(string url)
		{
			return new[] {
				new DownloadUrl() { Url = url }
			};
		}
	}
	public void Download(string url, string fileName, long fileLength, int nominalThreads, IRecord accumulatedReporter = null, CompletionCallback onSuccess = null)
	{
		Download(DownloadUrl.Single(url), fileName, fileLength, nominalThreads, accumulatedReporter, onSuccess);
	}

	public void Download(DownloadUrl[] urls, string fileName, long fileLength, int nominalThreads, IRecord accumulatedReporter = null, CompletionCallback onSuccess = null)
	{
		if (urls.IsNullOrEmpty())
			throw new Exception("No download URLs provided");
		for (int i = 0; i < urls.Length; i++)
		{
			string URL = urls[i].Url;

			int threads = nominalThreads;
			// For example, nominalThreads 8 with MaxThreads 3 gives 3 threads, and MaxThreads 0
			// leaves 8.
			if (urls[i].MaxThreads > 0 && urls[i].MaxThreads < threads)
				threads = urls[i].MaxThreads;

			// On the last URL, errors are rethrown instead of moving on.
			bool IsLastTry = i == urls.Length - 1;
			try
			{
				// Parallel mode needs a callback, more than one thread and a size above 131072
				// bytes; smaller files go straight to the single-thread path.
				if (fileLength > 128 * 1024 && onSuccess != null && threads > 1)
				{
					try
					{
						using (var downloader = CreateSession(URL, fileName, fileLength))
						{

							// The session's Cancel is registered with the reporter's scope, so a
							// cancel from the reporter stops the worker threads.
							if (accumulatedReporter != null)
							{
								((IScopeProvider)accumulatedReporter).BeginScope(downloader.Cancel, true);
								// Speed is shown in KB/s using integer division, so 1536000 bytes
								// per second shows as 1500.
								downloader.ProgressChanged += (session, done, total, bytesPerSecond) =>
									accumulatedReporter.ReportProgress(done, total, string.Format("Average speed: {0}KB/s", bytesPerSecond / 1024));
								if (accumulatedReporter.IsCancellationRequested)
									throw new OperationCanceledException();
							}
							accumulatedReporter?.WriteDebugLine("Downloading " + URL + " using " + threads.ToString() + " parallel threads...", LogLevel.Debug);
							downloader.StartThreads(threads);
							downloader.WaitForThreads();
							// GetErrors skips cancellations and returns null when nothing else
							// failed, so only real errors make the parallel attempt fail.
							var exceptions = downloader.GetErrors();
							if (exceptions != null)
							{
								foreach (var e in exceptions)
								{
									accumulatedReporter?.WriteDebugLine("Multi-thread download exception: " + e.Message, LogLevel.Info);
									var webEx = e as WebException;
									if (webEx != null)
									{
										var resp = webEx.Response as System.Net.HttpWebResponse;
										if (resp != null)
										{
											var code = resp.StatusCode;
										}
									}
								}
								throw new Exception("Failed to download " + URL);
							}
						}
						// The callback runs after the session is disposed, so its file handle is
						// already closed.
						onSuccess(fileName);
						return;
					}
					catch (Exception ex)
					{
						// A failed parallel attempt removes the partial file and falls through to
						// the single-thread download of the same URL.
						accumulatedReporter?.WriteDebugLine("Multi-thread download exception: " + ex.Message, LogLevel.Info);
						try
						{
							File.Delete(fileName);
						}
						catch
						{

						}
					}
				}
				// Cancellation is checked again here because the parallel branch catches its own
				// OperationCanceledException.
				if (accumulatedReporter?.IsCancellationRequested ?? false)
					throw new OperationCanceledException();
				accumulatedReporter?.WriteDebugLine("Trying to download the file with a single thread...", LogLevel.Debug);
				using (var client = CreateWebClient())
				{
					var downloadCompleted = new ManualResetEvent(false);
					bool cancelled = false;
					DateTime startingTime = DateTime.Now;
					if (accumulatedReporter != null)
					{
						client.DownloadProgressChanged += (sender, args) =>
						{
							var dt = DateTime.Now - startingTime;
							string suffix = "";
							// Speed is added only after one second has passed, so it is not
							// computed from a tiny elapsed time.
							if (dt.TotalSeconds > 1)
								suffix = " @" + StringTools.FormatSizeTruncated((long)(args.BytesReceived / dt.TotalSeconds), true) + "/sec";

							accumulatedReporter.ReportProgress(args.BytesReceived,
								args.TotalBytesToReceive, StringTools.FormatSizeTruncated(args.BytesReceived, true) + " done" + suffix);
						};
						((IScopeProvider)accumulatedReporter).BeginScope(() =>
						{
							// Scope cancellation sets the flag and wakes the wait loop below
							// before cancelling the client.
							cancelled = true;
							downloadCompleted.Set();
							client.CancelAsync();
						}, true);
					}
					Exception lastException = null;
					// Records the result (null on success) and releases the wait loop; any error
					// is rethrown on this thread after the wait.
					client.DownloadFileCompleted += (sender, args) =>
					{
						lastException = args.Error;
						downloadCompleted.Set();
					};
					client.DownloadFileAsync(new Uri(URL), fileName);
					// Polls every 300 ms so a cancellation requested on the reporter is noticed
					// while the download runs.
					while (!downloadCompleted.WaitOne(300))
					{
						if (accumulatedReporter?.IsCancellationRequested ?? false)
						{
							client.CancelAsync();
							throw new OperationCanceledException();
						}
					}
					if (cancelled)
						throw new OperationCanceledException();
					if (lastException != null)
					{
						var webEx = lastException as WebException;
						if (webEx != null)
						{
							var resp = webEx.Response as System.Net.HttpWebResponse;
							if (resp != null)
							{
								var code = resp.StatusCode;
							}
						}
						throw lastException;
					}
					if (onSuccess != null)
						onSuccess(fileName);
					return;
				}
			}
			catch (Exception ex)
			{
				// Any failure, cancellation included, deletes the partial file before deciding
				// whether to try the next URL.
				try
				{
					File.Delete(fileName);
				}
				catch
				{
				}
				// Cancellation never advances to another URL.
				if (!IsLastTry && !(ex is OperationCanceledException))
					continue;
				else
					throw;
			}
		}
		throw new Exception("Could not download " + urls?.FirstOrDefault().Url);
	}

	public class DownloadSession : IDisposable
	{
		FileStream FS;
		public readonly string Url;
		long TotalBytesToDownload;
		long TotalBytesDownloaded;
		IWebProxy _proxy;
		DateTime llStartTime;

		/// <summary>
		/// The whole file starts as one chunk at offset 0. The file is created and sized up front
		/// so threads can write at any offset.
		/// </summary>
		public DownloadSession(string url, string fileName, long fileLength, IWebProxy proxy)
		{
			Url = url;
			TotalBytesToDownload = fileLength;
			_proxy = proxy;
			Chunks.Add(new DownloadChunk() { Offset = 0, Size = fileLength });
			FS = new FileStream(fileName, FileMode.Create);
			FS.SetLength(fileLength);
		}

		public void StartThreads(int threads)
		{
			// The start time is set only on the first call, so the speed covers the whole session
			// even if threads are added later.
			if (llStartTime == DateTime.MinValue)
				llStartTime = DateTime.Now;
			for (int i = 0; i < threads; i++)
			{
				Thread th = new Thread(WorkingThreadFunc);
				WorkerThreads.Add(th);
				// Each thread receives itself as argument so it can name itself and mark the
				// chunks it owns.
				th.Start(th);
			}
		}


		public void CloseFile()
		{
			FS.Close();
		}

		public delegate void ProgressHandler(DownloadSession session, long downloaded, long total, long bytesPerSecond);

		public event ProgressHandler ProgressChanged;

		public bool IsRunning
		{
			get
			{
				foreach (var th in WorkerThreads)
					if (th.IsAlive)
						return true;
				return false;
			}
		}

		/// <summary>
		/// Chunks that ended in OperationCanceledException are skipped, because another error or
		/// Cancel stopped them.
		/// </summary>
		public Exception[] GetErrors()
		{
			List<Exception> ex = new List<Exception>();
			lock (Chunks)
			{
				foreach (var c in Chunks)
					if (c.Error != null && !(c.Error is OperationCanceledException))
						ex.Add(c.Error);
			}
			if (ex.Count != 0)
				return ex.ToArray();
			return null;
		}

		/// <summary>
		/// A byte range of the target file: Downloaded counts bytes already written from Offset,
		/// and Owner is the thread working on it, or null when free.
		/// </summary>
		class DownloadChunk
		{
			public long Offset;
			public long Size;
			public long Downloaded;
			public Thread Owner;
			public Exception Error;

			/// <summary>
			/// Keeps half of the remaining bytes in this chunk and returns the rest as a new
			/// unowned chunk. For example, with Size 1000 and Downloaded 200, Remaining is 800.
			/// This chunk shrinks to Size 600, and the new one starts at Offset+600 with Size 400.
			/// </summary>
			public DownloadChunk Split()
			{
				long newLength = Size - Remaining / 2;
				long oldLength = Size;
				Size = newLength;
				return new DownloadChunk()
				{
					Offset = Offset + Size,
					Size = oldLength - newLength
				};
			}

			public long Remaining { get { return Math.Max(0, Size - Downloaded); } }
		}

		/// <summary>
		/// Signals every worker through CancelEvent, gives each 100 ms to finish and aborts any
		/// still running; all errors here are ignored.
		/// </summary>
		public void Cancel()
		{
			try
			{
				CancelEvent.Set();
				foreach (var th in WorkerThreads)
				{
					if (!th.Join(100))
						th.Abort();
				}
			}
			catch
			{

			}
		}

		List<DownloadChunk> Chunks = new List<DownloadChunk>();
		ManualResetEvent CancelEvent = new ManualResetEvent(false);
		List<Thread> WorkerThreads = new List<Thread>();

		void WorkingThreadFunc(object threadObj)
		{
			((Thread)threadObj).Name = "Multi-threaded download thread";
			// Loops until DoWork reports that nothing is left or that an error occurred.
			while (DoWork((Thread)threadObj))
				;
		}

		/// <summary>
		/// Claims one chunk and downloads it to completion. Returns true to be called again, or
		/// false to end the thread.
		/// </summary>
		bool DoWork(Thread thread)
		{
			DownloadChunk assignedChunk = null;
			try
			{
				lock (Chunks)
				{
					// First choice is a free chunk that still has bytes to fetch.
					foreach (var ch in Chunks)
					{
						if (ch.Owner == null && ch.Remaining > 0)
						{
							assignedChunk = ch;
							break;
						}
					}
					if (assignedChunk == null)
					{
						// Otherwise the chunk with the most bytes left is split, even if another
						// thread owns it. Below 10240 bytes nothing is split and the thread exits.
						DownloadChunk stealee = null;
						foreach (var ch in Chunks)
						{
							if (stealee == null || ch.Remaining > stealee.Remaining)
								stealee = ch;
						}
						if (stealee.Remaining < 10240)
							return false;
						assignedChunk = stealee.Split();
						Chunks.Add(assignedChunk);
					}
					assignedChunk.Owner = thread;
				}
				var RQ = (HttpWebRequest)WebRequest.Create(Url);
				if (_proxy != null)
					RQ.Proxy = _proxy;
				var CurrentChunkSize = assignedChunk.Remaining;
				var CurrentOffset = assignedChunk.Offset + assignedChunk.Downloaded;

				// Ranges past int.MaxValue need the long overload of AddRange, found by
				// reflection. The range end is inclusive, hence the -1: offset 3000000000 with
				// 1000 bytes asks for 3000000000 to 3000000999.
				if (CurrentOffset > int.MaxValue || (CurrentOffset + CurrentChunkSize) > int.MaxValue)
				{
					var method = RQ.GetType().GetMethod("AddRange", new Type[] { typeof(long), typeof(long) });
					if (method == null)
						throw new Exception("No 64-bit AddRange() method in HttpWebRequest");
					method.Invoke(RQ, new object[] {CurrentOffset, CurrentOffset + CurrentChunkSize - 1});
				}
				else
					RQ.AddRange((int)CurrentOffset, (int)(CurrentOffset + CurrentChunkSize - 1));
				RQ.Timeout = 10000;
				var asyncResult = RQ.BeginGetResponse(null, null);
				// Waits up to 600000 ms (10 minutes) for either CancelEvent or the response.
				// WaitAny returns 1 only for the response, so both cancellation and timeout abort
				// the request.
				if (WaitHandle.WaitAny(new WaitHandle[] { CancelEvent, asyncResult.AsyncWaitHandle }, 600000) != 1)
				{
					try
					{
						RQ.Abort();
					}
					catch
					{

					}
					throw new OperationCanceledException();
				}

				var resp = RQ.EndGetResponse(asyncResult);

				// A length other than the requested range, as when a server ignores the Range
				// header, is treated as an error rather than written at the wrong offset.
				if (resp.ContentLength != CurrentChunkSize)
				{
					try
					{
						RQ.Abort();
					}
					catch
					{
					}
					throw new Exception(string.Format("Unexpected chunk size: {0}, expected {1}, offset = {2}", resp.ContentLength, assignedChunk.Size, assignedChunk.Offset));
				}

				const int BlockSize = 256 * 1024;
				byte[] data = new byte[BlockSize];
				using (Stream ss = resp.GetResponseStream())
				{
					int BytesDownloaded;

					for (; ; )
					{
						asyncResult = ss.BeginRead(data, 0, data.Length, null, null);

						if (WaitHandle.WaitAny(new WaitHandle[] { CancelEvent, asyncResult.AsyncWaitHandle }, 600000) != 1)
						{
							try
							{
								RQ.Abort();
							}
							catch
							{

							}
							throw new OperationCanceledException();
						}
						BytesDownloaded = ss.EndRead(asyncResult);

						// The stream ending before the chunk is complete counts as a failure.
						if (BytesDownloaded <= 0)
							throw new Exception("Failed to download data at offset " + (assignedChunk.Offset + assignedChunk.Downloaded).ToString());

						// The lock keeps each seek-and-write pair from interleaving with other
						// threads, and lets Split see a current Downloaded.
						lock (Chunks)
						{
							FS.Seek(assignedChunk.Offset + assignedChunk.Downloaded, SeekOrigin.Begin);
							FS.Write(data, 0, BytesDownloaded);
							assignedChunk.Downloaded += BytesDownloaded;
							TotalBytesDownloaded += BytesDownloaded;
							// Speed is bytes per second plus one: 5000000 bytes after 2000 ms
							// gives 2500001.
							if (ProgressChanged != null)
								ProgressChanged(this, TotalBytesDownloaded, TotalBytesToDownload, TotalBytesDownloaded * 1000 / (long)(DateTime.Now - llStartTime).TotalMilliseconds + 1);
							// The owner stops once its chunk, possibly shrunk by a split, is
							// complete, leaving split-off bytes to the other chunk.
							if (assignedChunk.Remaining == 0)
								break;
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				// A request timeout releases the chunk in finally and lets the loop claim work
				// again.
				if (ex is WebException && (ex as WebException).Status == WebExceptionStatus.Timeout)
					return true/*Try again*/;
				if (assignedChunk != null)
					assignedChunk.Error = assignedChunk.Error ?? ex;	// a thread cancelled by another's failure keeps that failure
				// Any other failure stops every thread, so the first error ends the whole session.
				CancelEvent.Set();
				return false;
			}
			finally
			{
				// Releasing ownership makes an unfinished chunk claimable by another thread.
				if (assignedChunk != null)
					assignedChunk.Owner = null;
			}
		}

		public void Dispose()
		{
			FS.Dispose();
		}

		public void WaitForThreads()
		{
			foreach (var th in WorkerThreads)
				th.Join();
		}
	}
}

/// <summary>
/// Holds the settings for one HTTP endpoint. The constructor leaves Body null and sets a 300000 ms
/// (5 minute) timeout.
/// </summary>
public struct EndpointConfig
{
	public readonly string Name;
	public readonly string Url;

	public struct RequestHeader
	{
		public string Name;
		public string Value;
		public bool IsSecret;

		public RequestHeader(string name, string value, bool isSecret)
		{
			Name = name;
			Value = value;
			IsSecret = isSecret;
		}
	}

	public RequestHeader[] Headers;

	public string Body;
	public int TimeoutMs;

	public EndpointConfig(string name, string url, params RequestHeader[] headers)
	{
		this.Name = name;
		this.Url = url;
		this.Headers = headers;
		this.Body = null;
		this.TimeoutMs = 300 * 1000;
	}
}
