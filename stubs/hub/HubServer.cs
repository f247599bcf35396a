// Stand-in for the content hub, for tests and local runs. Serves on 127.0.0.1 the requests HubClient
// and ArtworkDownloader make, all computed from a folder laid out as:
//   handlers/<id>/handler.json           optional: {"title", "gameName", "coverImageId", "screenshots": [{"imageId"}]};
//                                        its fields are laid over the computed ones
//   handlers/<id>/<version>/<file>       the package of that version (one file, e.g. a .zip)
//   images/<imageId>.jpg                 served for every size
// The newest version is the highest version folder; sha256 and size come from the file itself.
// Routes are matched on the end of the path, so any API root or image root on this host works:
//   .../health, .../handlers/<id>, .../handlers/<id>/download?version=N[&count=false], .../<size>/<imageId>.jpg
// Usage: Nucleus.HubStub <folder> [port]   (port 0 or none = a free one; the URL is the first line printed)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Nucleus.HubStub
{
    public sealed class HubServer : IDisposable
    {
        private readonly string folder;
        private readonly int port;
        private HttpListener listener;

        public HubServer(string folder, int port = 0)
        {
            this.folder = Path.GetFullPath(folder);
            this.port = port;
        }

        /// <summary>The site root, for example "http://127.0.0.1:5123/"; set by Start.</summary>
        public string Url { get; private set; }

        public void Start()
        {
            int chosen = port;
            if (chosen == 0)
            {
                // HttpListener cannot pick a port itself; borrow a free one from the OS.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                chosen = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + chosen + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        public void Dispose() => Stop();

        private async Task Loop()
        {
            var current = listener;
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await current.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!current.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var segments = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray();
                int n = segments.Length;
                if (n >= 2 && segments[n - 1].EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    SendFile(response, Path.Combine(folder, "images", Safe(segments[n - 1])), "image/jpeg");
                else if (n >= 1 && segments[n - 1] == "health")
                    SendText(response, 200, "{\"status\":\"ok\"}");
                else if (n >= 2 && segments[n - 2] == "handlers")
                    SendHandler(response, Safe(segments[n - 1]));
                else if (n >= 3 && segments[n - 3] == "handlers" && segments[n - 1] == "download")
                    SendPackage(response, Safe(segments[n - 2]), context.Request.QueryString["version"]);
                else
                    SendText(response, 404, "{\"error\":\"not found\"}");
            }
            catch (Exception e)
            {
                try { SendText(response, 500, new JObject { ["error"] = e.Message }.ToString()); } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private void SendHandler(HttpListenerResponse response, string id)
        {
            var dir = Path.Combine(folder, "handlers", id);
            if (!Directory.Exists(dir))
            {
                SendText(response, 404, "{\"error\":\"unknown handler\"}");
                return;
            }
            var entry = new JObject { ["id"] = id, ["url"] = Url + "handlers/" + Uri.EscapeDataString(id) };
            var newest = Versions(dir).OrderByDescending(v => v).FirstOrDefault();
            var package = newest > 0 ? PackageFile(dir, newest) : null;
            if (package != null)
            {
                entry["version"] = newest;
                entry["currentVersion"] = new JObject
                {
                    ["version"] = newest,
                    ["sha256"] = Sha256(package),
                    ["sizeBytes"] = new FileInfo(package).Length,
                    ["fileName"] = Path.GetFileName(package),
                };
            }
            var meta = Path.Combine(dir, "handler.json");
            if (File.Exists(meta))
                entry.Merge(JObject.Parse(File.ReadAllText(meta)));
            SendText(response, 200, entry.ToString());
        }

        private void SendPackage(HttpListenerResponse response, string id, string version)
        {
            // "count" only feeds the real hub's download counter, which nothing here reads.
            var file = int.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
                ? PackageFile(Path.Combine(folder, "handlers", id), v)
                : null;
            SendFile(response, file, "application/octet-stream");
        }

        private static int[] Versions(string dir)
        {
            return Directory.GetDirectories(dir)
                .Select(d => int.TryParse(Path.GetFileName(d), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0)
                .Where(v => v > 0).ToArray();
        }

        private static string PackageFile(string dir, int version)
        {
            var versionDir = Path.Combine(dir, version.ToString(CultureInfo.InvariantCulture));
            return Directory.Exists(versionDir)
                ? Directory.GetFiles(versionDir).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
                : null;
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>Keeps a path segment from leaving its folder.</summary>
        private static string Safe(string segment)
        {
            return segment.IndexOfAny(new[] { '/', '\\' }) >= 0 || segment.StartsWith(".", StringComparison.Ordinal) ? "_" : segment;
        }

        private static void SendFile(HttpListenerResponse response, string path, string contentType)
        {
            if (path == null || !File.Exists(path))
            {
                SendText(response, 404, "{\"error\":\"not found\"}");
                return;
            }
            response.StatusCode = 200;
            response.ContentType = contentType;
            using (var stream = File.OpenRead(path))
            {
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
        }

        private static void SendText(HttpListenerResponse response, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Nucleus.HubStub <folder> [port]   (port 0 = a free one)");
                return 2;
            }
            using (var server = new HubServer(args[0], args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0))
            {
                server.Start();
                Console.WriteLine(server.Url);
                Console.Out.Flush();
                // Runs until the process is ended.
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
