// Stand-in for the web page that the main window shows in WebView2. It starts the real window and
// composition the way Program does (WebView2 can't start on this machine, so the window shows its
// "unavailable" line), then plays the page's part: each line of its input is a JSON-RPC message,
// handed to the window's BridgeHost on the window's thread as WebView2Transport does, and every
// response and every event goes out as one line. It ends at the end of its input. A line
// "#pad <slot> [buttons]" or "#unpad <slot>" plays a gamepad's part through the XInput stand-in instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nucleus.Coop;
using SharpDX.XInput;

namespace Nucleus.PageStandIn
{
    public sealed class PageStandIn : IDisposable
    {
        private readonly Action<string> _output;
        private MainWindow _window;

        // Every window lives on one thread for the whole process, whose message loop keeps running:
        // Mono's WindowsFormsSynchronizationContext posts through a single control, made on the
        // first thread that makes a control, so what a later window posts to its context would
        // otherwise go to a thread that has ended.
        private static readonly Lazy<Control> Ui = new Lazy<Control>(() =>
        {
            Control pump = null;
            var made = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                pump = new Control();
                pump.CreateControl();
                made.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            made.Wait();
            return pump;
        });

        /// <param name="output">Receives every response and event line, one at a time.</param>
        public PageStandIn(Action<string> output)
        {
            var gate = new object();
            _output = line => { lock (gate) output(line); };
            var ready = new ManualResetEventSlim();
            try
            {
                Ui.Value.Invoke(new Action(() =>
                {
                    _window = new MainWindow();
                    _window.Host.Outgoing += _output;
                    _window.Load += (s, e) => ready.Set();
                    _window.Show();
                }));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The window could not start.", ex);
            }
            ready.Wait();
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
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 1 && (words[0] == "#pad" || words[0] == "#unpad"))
                    {
                        // The pad is connected with those buttons held, or pulled out. The line waits
                        // a second before, so the requests above it are under way (a combo capture
                        // has seen the pad released), and after, so the setup's device poll (every
                        // 500 ms) has seen it before the next line.
                        Thread.Sleep(1000);
                        Controller.SetState(int.Parse(words[1]), words[0] == "#unpad" ? (State?)null
                            : new State { Gamepad = new Gamepad { Buttons = words.Length > 2 ? ushort.Parse(words[2]) : (ushort)0 } });
                        Thread.Sleep(1000);
                    }
                    else if (line.Trim().Length > 0)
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
