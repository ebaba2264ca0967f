// Stand-in for GitHub and Espressif's download server (which this machine can't reach), for the ESP-IDF tests.
// It serves on 127.0.0.1 (a free port) what is in one folder:
//   GET /<repo>/tags          GitHub's tag list, JSON [{"name": tag, "zipball_url": ...}], one entry per file <repo>-<tag>.zip
//   GET /<repo>/versions.txt  the same tags, one per line (like dl.espressif.com's idf_versions.txt)
//   GET or HEAD /.../<file>   the file <file> of the folder (release archives and tool archives), with byte ranges
// Anything else is 404. Point ESPIDFContext.Rules (and the URLs in a test's tools.json) at Url.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class GitHubStandIn : IDisposable
{
	readonly HttpListener listener;
	public readonly string Folder;
	public readonly string Url;

	public GitHubStandIn(string folder)
	{
		Folder = folder;
		for (int attempt = 0; ; attempt++)
		{
			// a free port, taken before the listener binds it may be taken again by someone else: then try another
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = "http://127.0.0.1:" + port + "/";
			listener = new HttpListener();
			listener.Prefixes.Add(Url);
			try
			{
				listener.Start();
				break;
			}
			catch (HttpListenerException) when (attempt < 20)
			{
			}
		}
		new Thread(() => { try { while (true) { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } } catch { } }) { IsBackground = true }.Start();
	}

	string[] Tags(string repo) => Directory.GetFiles(Folder, repo + "-*.zip").Select(f => Path.GetFileNameWithoutExtension(f).Substring(repo.Length + 1)).OrderByDescending(t => t, StringComparer.Ordinal).ToArray();

	void Serve(HttpListenerContext c)
	{
		var rq = c.Request; var rs = c.Response;
		try
		{
			var segments = rq.Url.AbsolutePath.Trim('/').Split('/');
			var last = segments.Last();
			byte[] body = null;
			if (segments.Length == 2 && last == "tags")
				body = Encoding.UTF8.GetBytes("[" + string.Join(",", Tags(segments[0]).Select(t => $"{{\"name\":\"{t}\",\"zipball_url\":\"{Url}{segments[0]}-{t}.zip\"}}")) + "]");
			else if (segments.Length == 2 && last == "versions.txt")
				body = Encoding.UTF8.GetBytes(string.Join("\n", Tags(segments[0])) + "\n");
			else if (last != "" && !last.Contains("..") && File.Exists(Path.Combine(Folder, last)))
			{
				body = File.ReadAllBytes(Path.Combine(Folder, last));
				var range = rq.Headers["Range"];
				if (range != null && range.StartsWith("bytes="))
				{
					var p = range.Substring(6).Split('-');
					long from = long.Parse(p[0]), to = p[1] == "" ? body.Length - 1 : Math.Min(long.Parse(p[1]), body.Length - 1);
					rs.StatusCode = 206;
					rs.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
					body = body.Skip((int)from).Take((int)(to - from + 1)).ToArray();
				}
			}
			if (body == null)
				rs.StatusCode = 404;
			else
			{
				rs.ContentLength64 = body.Length;
				if (rq.HttpMethod != "HEAD")
					rs.OutputStream.Write(body, 0, body.Length);
			}
		}
		catch
		{
			rs.StatusCode = 500;
		}
		rs.Close();
	}

	public void Dispose() => listener.Close();
}
