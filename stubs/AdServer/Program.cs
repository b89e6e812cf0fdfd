// Stand-in for the ad server: runs it from the command line until Ctrl+C or SIGTERM.
using System;
using System.IO;
using System.Threading;

namespace AdServer
{
	static class Program
	{
		static int Main(string[] args)
		{
			string dataFile = Path.Combine(AppContext.BaseDirectory, "data.json");
			string baseUrl = null;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data" && i + 1 < args.Length)
				{
					dataFile = args[++i];
				}
				else
				{
					baseUrl = args[i];
				}
			}
			if (baseUrl == null)
			{
				Console.Error.WriteLine("usage: AdServer [--data <file>] <baseUrl>   e.g. http://127.0.0.1:5077/");
				return 2;
			}

			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
			using (var server = new AdServer(dataFile))
			{
				server.Start(baseUrl);
				Console.WriteLine("listening on " + server.BaseUrl);
				stop.WaitOne();
			}
			return 0;
		}
	}
}
