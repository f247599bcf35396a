// Stand-in for the web page that the main window shows in WebView2. It starts the real window and
// composition the way Program does (WebView2 can't start on this machine, so the window shows its
// "unavailable" line), then plays the page's part: each line of its input is a JSON-RPC message,
// handed to the window's BridgeHost on the window's thread as WebView2Transport does, and every
// response and every event goes out as one line. It ends at the end of its input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nucleus.Coop;

namespace Nucleus.PageStandIn
{
    public sealed class PageStandIn : IDisposable
    {
        private readonly Thread _ui;
        private readonly Action<string> _output;
        private MainWindow _window;

        /// <param name="output">Receives every response and event line, one at a time.</param>
        public PageStandIn(Action<string> output)
        {
            var output_ = new object();
            _output = line => { lock (output_) output(line); };
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            _ui = new Thread(() =>
            {
                try
                {
                    Application.EnableVisualStyles();
                    _window = new MainWindow();
                    _window.Host.Outgoing += _output;
                    _window.Load += (s, e) => ready.Set();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    ready.Set();
                    return;
                }
                Application.Run(_window);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            ready.Wait();
            if (failure != null)
                throw new InvalidOperationException("The window could not start.", failure);
        }

        public MainWindow Window => _window;

        /// <summary>Sends one message as the page posts it; completes with the response, null when there is none.</summary>
        public Task<string> SendAsync(string message)
        {
            var done = new TaskCompletionSource<string>();
            _window.BeginInvoke(new Action(async () =>
            {
                try
                {
                    string reply = await _window.Host.HandleAsync(message);
                    if (reply != null)
                        _output(reply);
                    done.SetResult(reply);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }));
            return done.Task;
        }

        public void Dispose()
        {
            if (_window.IsHandleCreated)
                _window.Invoke(new Action(_window.Close));
            _ui.Join(TimeSpan.FromSeconds(10));
        }

        public static int Main()
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            using (var page = new PageStandIn(Console.Out.WriteLine))
            {
                var pending = new List<Task>();
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                        pending.Add(page.SendAsync(line));
                }
                Task.WaitAll(pending.ToArray());
                // Events posted by the last requests go out before the window closes.
                page.Window.Invoke(new Action(() => { }));
            }
            Console.Out.Flush();
            return 0;
        }
    }
}
