using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Nucleus.Coop.Tests
{
    /// <summary>
    /// The program as the page sees it: the page stand-in starts the real window and composition,
    /// and each call goes through it as one JSON-RPC line. Every test starts from an empty data folder.
    /// </summary>
    public sealed class Page : IDisposable
    {
        /// <summary>The one data folder of the test run (the engine and the services read it once).</summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "nucleus-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        private readonly ConcurrentQueue<JObject> lines = new ConcurrentQueue<JObject>();
        private readonly PageStandIn.PageStandIn page;
        private int nextId;

        /// <summary>The hub's address for the whole run: offline unless a test starts the hub stand-in on this port.</summary>
        public static readonly int HubPort;

        /// <summary>
        /// The program reads these settings once per process, so they are set before any test
        /// touches its code, whichever test runs first.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void SetUpRun() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Page).TypeHandle);

        static Page()
        {
            Environment.SetEnvironmentVariable("NUCLEUS_DATA", Data);
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            HubPort = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("NUCLEUS_HUB_URL", "http://127.0.0.1:" + HubPort + "/");
            Environment.SetEnvironmentVariable("NUCLEUS_HUB_IMAGES", "http://127.0.0.1:" + HubPort + "/images/");
        }

        /// <param name="prepare">Runs on the emptied data folder before the program starts.</param>
        public Page(Action<string> prepare = null)
        {
            for (int attempt = 1; Directory.Exists(Data); attempt++)
            {
                // The last program's background work may still log into the folder while it goes.
                try { Directory.Delete(Data, true); }
                catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
            }
            Directory.CreateDirectory(Path.Combine(Data, "handlers"));
            // A fresh start of the program: the engine's static hub state is not known yet.
            Nucleus.Gaming.Coop.Generic.Hub.Connected = Nucleus.Gaming.Coop.Generic.Hub.Checked = false;
            prepare?.Invoke(Data);
            page = new PageStandIn.PageStandIn(line => lines.Enqueue(JObject.Parse(line)));
        }

        public MainWindow Window => page.Window;

        /// <summary>Sends a request and returns its whole response.</summary>
        public JObject Send(string method, object args = null)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = Interlocked.Increment(ref nextId), ["method"] = method };
            if (args != null)
                request["params"] = JObject.FromObject(args);
            var reply = page.SendAsync(request.ToString(Formatting.None));
            Assert.True(reply.Wait(TimeSpan.FromSeconds(60)), method + " got no answer");
            return JObject.Parse(reply.Result);
        }

        /// <summary>The result of a request that must succeed.</summary>
        public JToken Call(string method, object args = null)
        {
            var response = Send(method, args);
            Assert.True(response["error"] == null, method + " failed: " + response["error"]);
            return response["result"];
        }

        /// <summary>The error of a request that must fail.</summary>
        public JObject Fail(string method, object args = null)
        {
            var response = Send(method, args);
            Assert.True(response["error"] != null, method + " succeeded: " + response["result"]);
            return (JObject)response["error"];
        }

        /// <summary>The params of the events of that name sent so far, after the window's queue is drained.</summary>
        public List<JToken> Events(string method)
        {
            Window.Invoke(new Action(() => { }));
            return lines.Where(l => (string)l["method"] == method).Select(l => l["params"]).ToList();
        }

        /// <summary>Waits until an event of that name has been sent.</summary>
        public JToken WaitForEvent(string method, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var found = Events(method);
                if (found.Count > 0)
                    return found.Last();
                Thread.Sleep(50);
            }
            throw new TimeoutException("no " + method + " event");
        }

        /// <summary>Waits until the condition holds; fails with what did not happen.</summary>
        public static void Eventually(Func<bool> condition, string what)
        {
            for (var until = DateTime.UtcNow.AddSeconds(20); !condition(); Thread.Sleep(50))
                Assert.True(DateTime.UtcNow < until, what);
        }

        public void Dispose() => page.Dispose();
    }
}
