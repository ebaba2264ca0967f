/*
 * Runs the download, archive, packaging and process code against local resources only. A loopback
 * HttpListener serves fixed responses, archives are built in memory and compressed with GZipStream
 * or the external bzip2 and xz, and processes run shell scripts written into a temporary folder.
 * xUnit makes a new instance for each test, so each test gets its own folder in dir and Dispose
 * removes it afterwards. The class is in the "Platform mode" collection, so its tests do not run
 * in parallel with other tests in that collection. The archive test changes the shared
 * Comparers.ActiveMode and restores it in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using Xunit;

// Downloads, archives, packages and processes. Network only to a server the test starts on 127.0.0.1;
// bzip2, xz and git are Debian's programs.
[Collection("Platform mode")]
public class DownloadTests : IDisposable
{
	/// <summary>
	/// Created as the instance is built, so every test starts with an empty folder named with the
	/// dl- prefix.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("dl-").FullName;

	/// <summary>
	/// The recursive delete removes extracted trees, tool scripts and downloads. xUnit calls
	/// Dispose after a failing test too.
	/// </summary>
	public void Dispose() => Directory.Delete(dir, true);

	// A loopback HTTP server: /text (after /redirect), /bytes, /echo (POST), /file (HEAD and byte ranges), /missing (404).
	sealed class Server : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		public readonly string Url;
		/// <summary>
		/// The i / 256 term keeps the pattern from repeating every 256 bytes, so a part served at
		/// the wrong offset changes the content. For example, byte 0 is 0 and byte 256 is (1792 +
		/// 1) mod 256 = 1.
		/// </summary>
		public readonly byte[] File = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
		/// <summary>
		/// Every Range header the server received, added from concurrent pool threads. The
		/// ranged-download test counts these entries.
		/// </summary>
		public readonly ConcurrentBag<string> Ranges = new ConcurrentBag<string>();

		public Server()
		{
			// Port 0 lets the system pick a free port. The probe is stopped right away so
			// HttpListener can bind that same port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// HttpListener prefixes must end with a slash, and every route below is appended to
			// this URL.
			Url = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			// The accept loop runs on a background thread so it cannot keep the test process
			// alive. Each request goes to the thread pool so ranged parts are served in parallel.
			// GetContext throws once Dispose closes the listener, and the empty catch ends the
			// loop.
			new Thread(() => { try { while (true) { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } } catch { } }) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The response depends on the path alone. For redirects and 404, body stays null, so those
		/// responses get neither a Content-Length nor a body.
		/// </summary>
		void Serve(HttpListenerContext c)
		{
			var rq = c.Request; var rs = c.Response;
			byte[] body = null;
			switch (rq.Url.AbsolutePath)
			{
				// The redirect location is absolute, built from Url, so the client only has to
				// follow it.
				case "/redirect": rs.StatusCode = 302; rs.RedirectLocation = Url + "text"; break;
				case "/text": body = Encoding.UTF8.GetBytes("hello, world"); break;
				case "/bytes": body = new byte[] { 0, 1, 2, 255 }; break;
				// Method, content type and request body are joined by spaces, so one string shows
				// everything the client sent.
				case "/echo": body = Encoding.UTF8.GetBytes(rq.HttpMethod + " " + rq.ContentType + " " + new StreamReader(rq.InputStream).ReadToEnd()); break;
				case "/file-moved": rs.StatusCode = 302; rs.RedirectLocation = Url + "file"; break;
				case "/file":
					var range = rq.Headers["Range"];
					body = File;
					if (range != null)
					{
						Ranges.Add(range);
						Thread.Sleep(50);	// lets the other download threads start and split the range
						// Substring(6) skips "bytes=" and expects the form from-to with both ends
						// given. For example, bytes=0-74999 gives 75000 bytes and the header
						// "bytes 0-74999/300000".
						var p = range.Substring(6).Split('-');
						long from = long.Parse(p[0]), to = long.Parse(p[1]);
						body = File.Skip((int)from).Take((int)(to - from + 1)).ToArray();
						rs.StatusCode = 206;
						rs.AddHeader("Content-Range", $"bytes {from}-{to}/{File.Length}");
					}
					break;
				default: rs.StatusCode = 404; break;
			}
			if (body != null)
			{
				// HEAD still gets the full Content-Length, which lets GetContentLength learn the
				// size without transferring the body.
				rs.ContentLength64 = body.Length;
				if (rq.HttpMethod != "HEAD")
					rs.OutputStream.Write(body, 0, body.Length);
			}
			rs.Close();
		}

		/// <summary>
		/// Closing the listener makes the blocked GetContext throw, which ends the accept thread.
		/// </summary>
		public void Dispose() => listener.Close();
	}

	/// <summary>
	/// A minimal IRecord where only Progress is real, so tests can read the last progress value.
	/// Cancellation is never requested, and scopes and commands are null.
	/// </summary>
	class Record : IRecord
	{
		public StagedTask Progress { get; } = StagedTask.Create("test");
		public bool IsCancellationRequested => false;
		public IDisposable BeginScope(Action action, bool immediate = false) => null;
		public DispatchContext Commands => null;
		public void Execute(StatusReport report) { }
	}

	[Fact]
	public void HttpDownloaderFollowsRedirectsAndPostsBodies()
	{
		using var server = new Server();
		var http = new HttpDownloader();
		// Asking for /redirect and getting /text's body shows that the 302 was followed.
		Assert.Equal("hello, world", http.DownloadText(server.Url + "redirect"));
		Assert.Equal(new byte[] { 0, 1, 2, 255 }, http.DownloadBytes(server.Url + "bytes"));
		// EndpointConfig: Name is the URL, Url the POST body, Body the content type.
		using (var s = http.OpenStream(new EndpointConfig(server.Url + "echo", "{\"a\":1}")))
			Assert.Equal("POST application/json {\"a\":1}", new StreamReader(s).ReadToEnd());
		// A 404 surfaces as an exception whose message contains the status code.
		var ex = Assert.ThrowsAny<Exception>(() => http.DownloadText(server.Url + "missing"));
		Assert.Contains("404", ex.Message);
	}

	[Fact]
	public void FileDownloaderFallsBackToMirrorAndDownloadsInRanges()
	{
		using var server = new Server();
		var downloader = new FileDownloader();
		// The 302 from /file-moved is followed. The final URL comes back through the out
		// parameter, and the ranged download uses it directly.
		Assert.Equal(server.File.Length, downloader.GetContentLength(server.Url + "file-moved", out var finalUrl));
		Assert.Equal(server.Url + "file", finalUrl);
		// A missing resource gives -1 rather than an exception.
		Assert.Equal(-1, downloader.GetContentLength(server.Url + "missing", out _));

		var target = Path.Combine(dir, "file.bin");
		string done = null;
		var record = new Record();
		// The first mirror answers 404, so Download has to fall back to the second.
		var urls = new[] { new FileDownloader.DownloadUrl { Url = server.Url + "missing" }, new FileDownloader.DownloadUrl { Url = finalUrl } };
		// The completion callback receives the written path, which is captured in done.
		downloader.Download(urls, target, server.File.Length, 4, record, f => done = f);
		Assert.Equal(target, done);
		Assert.Equal(server.File, File.ReadAllBytes(target));
		// The check is "at least two" rather than an exact count, because how the parts are split
		// depends on timing. The server's sleep makes the requests overlap.
		Assert.True(server.Ranges.Count >= 2, "ranged parts: " + server.Ranges.Count);
		Assert.Equal(1.0, record.Progress.Progress);

		// This call fails, and the file from the successful run above must be gone afterwards.
		Assert.ThrowsAny<Exception>(() => downloader.Download(server.Url + "missing", target, 10, 1));
		Assert.False(File.Exists(target));
	}

	// A tar with a folder, files, an entry climbing out of the target, a path over 260 characters and a
	// file name too long for the file system (255 bytes at most per name on Linux and Windows).
	static byte[] MakeTar(string longPath, string tooLongName)
	{
		// leaveOpen true keeps ms usable after the TarWriter is disposed. Disposal writes the
		// end-of-archive blocks, so ToArray has to come after the using block.
		var ms = new MemoryStream();
		using (var tw = new TarWriter(ms, TarEntryFormat.Pax, true))
		{
			void Add(TarEntryType type, string name, string text) =>
				tw.WriteEntry(new PaxTarEntry(type, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
			// A directory entry with no data stream, used to check that empty folders are created.
			tw.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "pkg/empty/"));
			Add(TarEntryType.RegularFile, "pkg/a.txt", "A");
			Add(TarEntryType.RegularFile, "pkg/sub/b.txt", "B");
			// A path that climbs out of the target, which the extractor has to refuse.
			Add(TarEntryType.RegularFile, "../evil.txt", "E");
			// A symbolic link entry. The test expects no file at pkg/link afterwards.
			tw.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "pkg/link") { LinkName = "a.txt" });
			Add(TarEntryType.RegularFile, longPath, "L");
			Add(TarEntryType.RegularFile, tooLongName, "T");
		}
		return ms.ToArray();
	}

	/// <summary>
	/// Feeds input to a program's stdin and returns everything it wrote to stdout.
	/// </summary>
	static byte[] Pipe(string program, string args, byte[] input)
	{
		var p = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
		var output = new MemoryStream();
		// Reading stdout starts before any input is written, so a program that writes output while
		// input is still coming cannot stall on a full pipe. Closing stdin signals the end of
		// input.
		var reader = p.StandardOutput.BaseStream.CopyToAsync(output);
		p.StandardInput.BaseStream.Write(input);
		p.StandardInput.Close();
		reader.Wait();
		p.WaitForExit();
		return output.ToArray();
	}

	[Fact]
	public void ArchiveExtractorUnpacksTarGzZipBz2AndXz()
	{
		// The code wants bzip2.exe and xzdec.exe in a tool folder: scripts calling Debian's bzip2 and xz stand in.
		var tools = Directory.CreateDirectory(Path.Combine(dir, "tools")).FullName;
		// The names end in .exe because the code under test looks for those names in the tool
		// folder. The contents are sh scripts that pass their arguments on.
		foreach (var (name, line) in new[] { ("bzip2.exe", "exec bzip2 \"$@\""), ("xzdec.exe", "exec xz -d -c \"$@\"") })
		{
			File.WriteAllText(Path.Combine(tools, name), "#!/bin/sh\n" + line + "\n");
			// Without the execute bit, Process could not start the scripts.
			File.SetUnixFileMode(Path.Combine(tools, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		}
		// Three 100-character folders (a…, b…, c…) plus "pkg/" and "/deep.txt" make a
		// 315-character relative path. Each segment stays under the 255-byte name limit.
		var longPath = "pkg/" + string.Join("/", Enumerable.Range(0, 3).Select(i => new string((char)('a' + i), 100))) + "/deep.txt";
		// The single segment is 304 bytes long, over the 255-byte limit, so no file system can
		// create it.
		var tooLongName = "pkg/" + new string('x', 300) + ".txt";
		var tar = MakeTar(longPath, tooLongName);
		var gz = new MemoryStream();
		using (var z = new GZipStream(gz, System.IO.Compression.CompressionLevel.Fastest, true))
			z.Write(tar);
		// All three archives wrap the same tar, so one set of assertions fits every format.
		var archives = new Dictionary<string, byte[]> { ["gz"] = gz.ToArray(), ["bz2"] = Pipe("bzip2", "-c", tar), ["xz"] = Pipe("xz", "-c", tar) };

		// a path of 260 characters or more is refused only where the platform mode is Windows' (AccessMode.None)
		var savedMode = Comparers.ActiveMode;
		// The old value is saved first so that the finally block can restore this shared static
		// for other tests.
		Comparers.ActiveMode = AccessMode.None;
		try
		{
		foreach (var kind in archives.Keys)
		{
			var file = Path.Combine(dir, "a.tar." + kind);
			File.WriteAllBytes(file, archives[kind]);
			var target = Path.Combine(dir, kind, "out");
			var skipped = new List<PathTooLongEventArgs>();
			// The handler sets AbortRequested and records the event. The assertions expect exactly
			// one event, for the too-long name, and every other entry still extracted.
			var writer = new ExtractionWriter(target, null, (s, e) => { e.AbortRequested = true; skipped.Add(e); });
			using (var fs = File.OpenRead(file))
				ArchiveExtractor.Extract(fs, writer, null, tools);
			Assert.Equal("A", File.ReadAllText(Path.Combine(target, "pkg", "a.txt")));
			Assert.Equal("B", File.ReadAllText(Path.Combine(target, "pkg", "sub", "b.txt")));
			Assert.True(Directory.Exists(Path.Combine(target, "pkg", "empty")));
			// The symbolic link is not written as a file.
			Assert.False(File.Exists(Path.Combine(target, "pkg", "link")));
			// If "../" were honoured, evil.txt would land one folder above out.
			Assert.False(File.Exists(Path.Combine(dir, kind, "evil.txt")));
			var deep = Path.Combine(target, longPath);
			Assert.True(deep.Length > 260);
			Assert.Equal("L", File.ReadAllText(deep));
			// The skipped event reports the full target path of the too-long entry.
			Assert.Equal(Path.Combine(target, tooLongName), Assert.Single(skipped).Path);
		}
		// without a handler the too long name fails the extraction
		using (var fs = File.OpenRead(Path.Combine(dir, "a.tar.gz")))
			Assert.Throws<PathTooLongException>(() => ArchiveExtractor.Extract(fs, new ExtractionWriter(Path.Combine(dir, "plain")), null, tools));
		}
		finally
		{
			Comparers.ActiveMode = savedMode;
		}
	}

	/// <summary>
	/// Keeps only the last progress value reported.
	/// </summary>
	class Sink : IProgressSink
	{
		public double? Last;
		public void ReportProgress(string text, double? progress = null) => Last = progress;
		public bool AbortRequested => false;
	}

	[Fact]
	public void ArchiveExtractorUnpacksZipWithProgress()
	{
		var file = Path.Combine(dir, "a.zip");
		using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
		{
			zip.CreateEntry("pkg/empty/");
			// After the first segment is stripped, pkg/../../evil.txt still climbs out of the
			// target.
			foreach (var (name, text) in new[] { ("pkg/../../evil.txt", "E"), ("pkg/a.txt", "A"), ("pkg/sub/b.txt", "BB") })
				using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
					w.Write(text);
		}
		var target = Path.Combine(dir, "zip");
		var sink = new Sink();
		using (var fs = File.OpenRead(file))
			ArchiveExtractor.Extract(fs, new ExtractionWriter(target, ArchiveExtractor.StripFirstSegment, null, sink), null, null);
		Assert.Equal("A", File.ReadAllText(Path.Combine(target, "a.txt")));
		Assert.Equal("BB", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
		Assert.True(Directory.Exists(Path.Combine(target, "empty")));
		Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
		Assert.Equal(1.0, sink.Last); // the refused entry counts as done

		// Content that matches no known archive format gives exactly the message checked below.
		File.WriteAllText(file, "not an archive");
		using (var fs = File.OpenRead(file))
			Assert.Equal("Unknown archive format", Assert.ThrowsAny<Exception>(() => ArchiveExtractor.Extract(fs, new ExtractionWriter(target), null, null)).Message);
	}

	[Fact]
	public void PackageWriterCompressesWithXzAndStoresDuplicatesOnce()
	{
		var root = Directory.CreateDirectory(Path.Combine(dir, "root")).FullName;
		Directory.CreateDirectory(Path.Combine(root, "sub"));
		Directory.CreateDirectory(Path.Combine(root, "skipped"));
		File.WriteAllText(Path.Combine(root, "main.c"), "int main_function;");
		File.WriteAllText(Path.Combine(root, "sub", "one.txt"), "same-content");
		File.WriteAllText(Path.Combine(root, "sub", "two.txt"), "same-content");
		File.WriteAllText(Path.Combine(root, "skipped", "x.txt"), "filtered-out");
		// A gzip file inside the tree. The assertion on "unpacked-gzip" shows that its content is
		// stored decompressed.
		using (var gz = new GZipStream(File.Create(Path.Combine(root, "packed.gz")), System.IO.Compression.CompressionLevel.Fastest))
			gz.Write(Encoding.UTF8.GetBytes("unpacked-gzip"));

		var output = Path.Combine(dir, "out.pkg");
		// WritePackage fills MaxPathLength into this header.
		var header = new SearchResult { Line = "name", File = "1.0" };
		// The filter sees folder paths, so everything under "skipped" is left out.
		using (var writer = new PackageWriter(output, null, "xz", d => !d.EndsWith("skipped")))
			writer.WritePackage(root, header);

		// Decompressing with xz gives the raw package text that the checks search.
		var text = Encoding.UTF8.GetString(Pipe("xz", "-d -c " + output, new byte[0]));
		Assert.StartsWith(PackageWriter.HeaderSignature, text);
		// The longest relative path is sub/one.txt (two.txt has the same length): "/sub/one.txt"
		// is 12 characters, so the expected value is 13.
		Assert.Equal(Path.Combine(root, "sub", "one.txt").Length - root.Length + 1, header.MaxPathLength);
		// Two files with the same content produce one stored copy.
		Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "same-content"));
		Assert.Contains("int main_function;", text);
		Assert.Contains("unpacked-gzip", text);
		Assert.DoesNotContain("filtered-out", text);
	}

	/// <summary>
	/// Records each line with its direction, and the exit code passed to Remove.
	/// </summary>
	class Lines : IRecordHandler
	{
		public readonly ConcurrentQueue<(Direction2, string)> Seen = new ConcurrentQueue<(Direction2, string)>();
		public readonly System.Threading.Tasks.TaskCompletionSource<int?> Ended = new System.Threading.Tasks.TaskCompletionSource<int?>();
		public void Add(IScriptSession session, Direction2 direction, string text) => Seen.Enqueue((direction, text));
		public void Remove(IScriptSession session, int? code) => Ended.SetResult(code);
	}

	[Fact]
	public void ProcessOutputReaderStreamsStdoutAndStderr()
	{
		var lines = new Lines();
		var env = new ModifiedEnvirionment { Records = new System.Collections.Generic.List<ModifiedEnvirionment.Record> { new ModifiedEnvirionment.Record { VariableName = "GREETING", Value = "hi-$USER_PART" }, new ModifiedEnvirionment.Record { VariableName = "USER_PART", Value = "x" } } };
		// The working directory is dir, so pwd prints dir. The exit code 3 has to reach Remove.
		using (var reader = new ProcessOutputReader("sh", "-c \"echo out:$GREETING; pwd; echo err >&2; exit 3\"", dir, env, lines))
		{
			reader.Flush();
			// Waits up to ten seconds for Remove, which signals that the process ended.
			Assert.True(lines.Ended.Task.Wait(10000));
			Assert.Equal(3, lines.Ended.Task.Result);
		}
		var seen = lines.Seen.ToArray();
		// stdout arrives as Backward, stderr as Forward; $USER_PART is not set yet when GREETING is expanded
		Assert.Equal(new[] { (Direction2.Backward, "out:hi-$USER_PART"), (Direction2.Backward, dir) }, seen.Where(l => l.Item1 == Direction2.Backward));
		Assert.Equal((Direction2.Forward, "err"), Assert.Single(seen, l => l.Item1 == Direction2.Forward));
	}

	[Fact]
	public void CommandRunnerRunsBatchCommandsAndReportsFailures()
	{
		var tools = Directory.CreateDirectory(Path.Combine(dir, "tools")).FullName;
		File.WriteAllText(Path.Combine(tools, "mytool"), "#!/bin/sh\necho tool ran > result.txt\necho 50%\n");
		File.SetUnixFileMode(Path.Combine(tools, "mytool"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		var record = new Record();
		// The progress parser turns lines ending in "%" into a fraction ("50%" gives 0.5) and
		// ignores the rest. The tool runs in dir, so result.txt lands there.
		CommandRunner.Run(new ProcessFactory(tools), new BatchCommand("mytool", new DocumentPath(dir), null), record, l => l.EndsWith("%") ? int.Parse(l.TrimEnd('%')) / 100.0 : (double?)null, false);
		Assert.Equal("tool ran\n", File.ReadAllText(Path.Combine(dir, "result.txt")));
		Assert.Equal(0.5, record.Progress.Progress);

		// ProcessFactory(null) takes the command as given, with no tool folder.
		var ex = Assert.ThrowsAny<Exception>(() => CommandRunner.Run(new ProcessFactory(null), new BatchCommand("sh -c \"echo why; exit 2\"", default, null), record, null, true));
		Assert.Contains("exited with code 2", ex.Message);
		// The message ends with the process's last output line.
		Assert.EndsWith("why", ex.Message);
	}

	static void Git(string workDir, string args)
	{
		// Passing the identity and default branch with -c means no global git configuration is
		// needed, and "main" exists for StartClone. stderr is read to the end before the wait, so
		// it cannot fill up.
		var p = Process.Start(new ProcessStartInfo("git", "-c user.name=t -c user.email=t@t -c init.defaultBranch=main " + args) { WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
		p.StandardError.ReadToEnd();
		p.WaitForExit();
		Assert.Equal(0, p.ExitCode);
	}

	[Fact]
	public void GitCloneRunnerClonesALocalBareRepository()
	{
		var work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
		Git(work, "init -q");
		File.WriteAllText(Path.Combine(work, "readme.txt"), "cloned");
		Git(work, "add readme.txt");
		Git(work, "commit -q -m first");
		Git(dir, "clone -q --bare work bare.git");

		var record = new Record();
		// The space in the folder name checks that the target path is quoted.
		var target = Path.Combine(dir, "my clone");
		new GitCloneRunner(new ProcessFactory(null), new BatchCommand("git", default, null)).StartClone("file://" + Path.Combine(dir, "bare.git"), target, "main").Execute(record);
		Assert.Equal("cloned", File.ReadAllText(Path.Combine(target, "readme.txt")));
		Assert.Equal(1.0, record.Progress.Progress);

		// A repository that does not exist makes Execute throw.
		Assert.ThrowsAny<Exception>(() => new GitCloneRunner(new ProcessFactory(null), new BatchCommand("git", default, null)).StartClone(Path.Combine(dir, "none.git"), Path.Combine(dir, "c2")).Execute(record));
	}

	/// <summary>
	/// Records only the kind of each warning.
	/// </summary>
	class Host : ProcessSignals.IInterruptHost
	{
		public readonly List<ProcessSignals.InterruptWarningKind> Warnings = new List<ProcessSignals.InterruptWarningKind>();
		public string ProjectName => "Test";
		public void ReportWarning(ProcessSignals.InterruptWarningKind kind, string message) => Warnings.Add(kind);
	}

	[Fact]
	public void ProcessSignalsWrapsCommandsAndWarnsOnUnhandledBreak()
	{
		var info = new ProcessStartInfo(@"C:\Program Files\tool.exe", "-x");
		Assert.True(ProcessSignals.ApplyBreakWrapper("wrap.exe", true, info));
		Assert.Equal("wrap.exe", info.FileName);
		// The original program path is quoted because it contains a space. It follows the /b
		// switch, and its arguments are kept.
		Assert.Equal("/b \"C:\\Program Files\\tool.exe\" -x", info.Arguments);
		// With no wrapper and a false flag, nothing is applied and the call returns false.
		Assert.False(ProcessSignals.ApplyBreakWrapper(null, false, info));

		var host = new Host();
		using (var quick = ProcessSignals.CreateInterruptWatcher(true, host))
		{
			quick.Start();
			quick.Finish();
		}
		using (var handled = ProcessSignals.CreateInterruptWatcher(true, host))
		{
			handled.Start();
			handled.MarkHandled();
			handled.Finish();
		}
		// Only one warning is expected in total: the watcher that was finished without
		// MarkHandled.
		Assert.Equal(new[] { ProcessSignals.InterruptWarningKind.CtrlBreakWarning }, host.Warnings);
	}

	[Fact]
	public void OnDemandWorkerShutdownStopsAfterTheCurrentItem()
	{
		var worker = new OnDemandWorker();
		var started = new ManualResetEventSlim();
		var release = new ManualResetEventSlim();
		bool secondRan = false;
		worker.Enqueue(() => { started.Set(); release.Wait(); });
		worker.Enqueue(() => secondRan = true);
		Assert.True(started.Wait(5000));
		worker.Shutdown(50);	// the item still runs: this called Thread.Abort
		release.Set();
		// The second Shutdown waits for the running item to finish. The queued item never runs.
		worker.Shutdown(5000);
		Assert.False(secondRan);
		// A worker that has shut down refuses new items.
		Assert.Throws<InvalidOperationException>(() => worker.Enqueue(() => { }));

		// an item that throws does not end the worker; AbortWorker drops the queued items (Thread.Abort throws on .NET 5+)
		var other = new OnDemandWorker();
		var ran = new ManualResetEventSlim();
		// An item that throws does not stop the worker; the next item still runs.
		other.Enqueue(() => throw new InvalidOperationException("item"));
		other.Enqueue(() => ran.Set());
		Assert.True(ran.Wait(5000));
		// The same events are reused, so they are reset before the next round.
		started.Reset();
		release.Reset();
		other.Enqueue(() => { started.Set(); release.Wait(); });
		other.Enqueue(() => secondRan = true);
		Assert.True(started.Wait(5000));
		// Drops the item still queued, while the running item is left to finish.
		other.AbortWorker();
		release.Set();
		other.Shutdown(5000);
		Assert.False(secondRan);

		var semaphoreWorker = new SemaphoreWorker();
		release.Reset();
		semaphoreWorker.Enqueue(() => release.Wait());
		semaphoreWorker.Enqueue(() => secondRan = true);
		semaphoreWorker.AbortWorker();
		release.Set();
		// Gives a queued item time to run if AbortWorker had not dropped it.
		Thread.Sleep(200);
		Assert.False(secondRan);
	}
}
