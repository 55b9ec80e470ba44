using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LanriVia.Tests.Support
{
    /// <summary>
    /// stubs/Server on a free loopback port, with its own copy of the seed and its own upload folder.
    /// Usable as an xunit class fixture; Dispose stops it.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();

        public TestServer() : this(null)
        {
        }

        /// <param name="url">Start on this address (e.g. a stopped server's Url, the device still points at it); null: a free port.</param>
        internal TestServer(string url)
        {
            Folder = Directory.CreateTempSubdirectory("lanrivia-server-").FullName;
            var seed = Path.Combine(Folder, "seed.json");
            File.Copy(Path.Combine(Paths.Repo, "stubs", "Server", "seed.json"), seed);
            Url = url ?? "http://127.0.0.1:" + FreePort();
            process = Paths.StartDotnet(Paths.Built("stubs/Server", "LanriVia.Server.dll"), null, log, true,
                "--urls", Url, "--Server:Seed=" + seed, "--Server:Uploads=" + Path.Combine(Folder, "uploads"));
            using (var client = new HttpClient())
            {
                for (var i = 0; i < 200; i++)
                {
                    if (process.HasExited)
                    {
                        break;
                    }
                    try
                    {
                        if (client.GetAsync(Url + "/").Result.IsSuccessStatusCode)
                        {
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(100);
                }
            }
            Dispose();
            throw new InvalidOperationException("The server did not start:\n" + Log);
        }

        /// <summary>http://127.0.0.1:PORT, the value for the app's UrlAPI.</summary>
        public string Url { get; }

        /// <summary>The server's folder: seed.json (the server's data store) and uploads/.</summary>
        public string Folder { get; }

        public string Log
        {
            get { lock (log) { return log.ToString(); } }
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            process.Dispose();
            Directory.Delete(Folder, true);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
