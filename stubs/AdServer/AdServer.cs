// Stand-in for the ad server: an HttpListener on a loopback address that logs every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AdServer
{
	/// <summary>
	/// One request as the server saw it.
	/// </summary>
	public sealed class LoggedRequest
	{
		public string Method { get; init; }
		public string Path { get; init; }
		public string Query { get; init; }
		public string Body { get; init; }
		public JsonNode Json { get; init; }
		public int Status { get; init; }
		public DateTime At { get; init; }
	}

	public sealed partial class AdServer : IDisposable
	{
		static readonly JsonDocumentOptions s_docOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

		readonly string dataFolder;
		readonly List<LoggedRequest> requests = new List<LoggedRequest>();
		readonly List<(Func<LoggedRequest, bool> match, TaskCompletionSource<LoggedRequest> tcs)> waiters = new List<(Func<LoggedRequest, bool>, TaskCompletionSource<LoggedRequest>)>();
		HttpListener listener;

		/// <summary>
		/// The parsed data file. Read on each request, so a test may change it while the server runs
		/// (lock on it while doing so).
		/// </summary>
		public JsonObject Data { get; }

		public string BaseUrl { get; private set; }

		public AdServer(string dataFile)
		{
			dataFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dataFile));
			Data = JsonNode.Parse(File.ReadAllText(dataFile), null, s_docOptions).AsObject();
		}

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public IReadOnlyList<LoggedRequest> Requests
		{
			get { lock (requests) { return requests.ToArray(); } }
		}

		public void Start(string baseUrl)
		{
			BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
			listener = new HttpListener();
			listener.Prefixes.Add(BaseUrl);
			listener.Start();
			Task.Run(AcceptLoop);
		}

		async Task AcceptLoop()
		{
			while (listener != null && listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Handle(ctx));
			}
		}

		async Task Handle(HttpListenerContext ctx)
		{
			var req = ctx.Request;
			string body;
			using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
			{
				body = await reader.ReadToEndAsync();
			}
			JsonNode json = null;
			try
			{
				json = body.Length > 0 ? JsonNode.Parse(body) : null;
			}
			catch (JsonException)
			{
			}
			string path = req.Url.AbsolutePath;
			string basePath = new Uri(BaseUrl).AbsolutePath;
			path = "/" + (path.StartsWith(basePath) ? path.Substring(basePath.Length) : path.TrimStart('/'));

			int status;
			try
			{
				var (code, contentType, bytes) = await Reply(req.HttpMethod, path, json);
				status = code;
				ctx.Response.StatusCode = code;
				ctx.Response.ContentType = contentType;
				ctx.Response.ContentLength64 = bytes.Length;
				await ctx.Response.OutputStream.WriteAsync(bytes);
				ctx.Response.Close();
			}
			catch (Exception ex)
			{
				Console.WriteLine("[AdServer] " + ex);
				status = 500;
				try
				{
					ctx.Response.StatusCode = 500;
					ctx.Response.Close();
				}
				catch (Exception)
				{
				}
			}

			var logged = new LoggedRequest { Method = req.HttpMethod, Path = path, Query = req.Url.Query, Body = body, Json = json, Status = status, At = DateTime.Now };
			Console.WriteLine("[AdServer] {0} {1} {2}", logged.Method, logged.Path, logged.Status);
			lock (requests)
			{
				requests.Add(logged);
				foreach (var w in waiters.ToArray())
				{
					if (w.match(logged))
					{
						waiters.Remove(w);
						w.tcs.TrySetResult(logged);
					}
				}
			}
		}

		/// <summary>
		/// The first logged request, past or future, that matches; TimeoutException when none comes in time.
		/// </summary>
		public async Task<LoggedRequest> WaitForRequestAsync(Func<LoggedRequest, bool> match, TimeSpan timeout)
		{
			var tcs = new TaskCompletionSource<LoggedRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (requests)
			{
				foreach (var r in requests)
				{
					if (match(r))
					{
						return r;
					}
				}
				waiters.Add((match, tcs));
			}
			if (await Task.WhenAny(tcs.Task, Task.Delay(timeout)) != tcs.Task)
			{
				lock (requests)
				{
					waiters.RemoveAll(w => w.tcs == tcs);
				}
				if (!tcs.Task.IsCompleted)
				{
					throw new TimeoutException("No matching request reached the ad server within " + timeout);
				}
			}
			return tcs.Task.Result;
		}

		public void Stop()
		{
			var l = listener;
			listener = null;
			if (l != null && l.IsListening)
			{
				l.Close();
			}
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
