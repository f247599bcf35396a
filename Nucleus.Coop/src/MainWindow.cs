using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Nucleus.Bridge;
using Nucleus.Coop.Services;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop
{
    /// <summary>
    /// The main window: hosts the page in WebView2 and connects it to the services through the
    /// bridge. Without a WebView2 runtime it stays open with a line saying the page is unavailable.
    /// </summary>
    public sealed class MainWindow : Form, IHostShell
    {
        /// <summary>The page's origin; the page's files are served under it from the ui folder.</summary>
        private const string PageOrigin = "https://app.nucleus.example/";

        private readonly CompositionRoot root;
        private WebView2 webView;
        private WebView2Transport transport;

        public MainWindow()
        {
            Text = "Nucleus";
            ClientSize = new Size(1280, 800);
            // Creating the form installs the window's synchronization context on this thread.
            UiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            root = new CompositionRoot(this, () => webView?.CoreWebView2?.Environment.BrowserVersionString);
        }

        public BridgeHost Host => root.Host;

        public nint WindowHandle => Handle;

        public SynchronizationContext UiContext { get; }

        public UiPageState PageState { get; private set; } = UiPageState.Loading;

        public void MinimizeWindow() => WindowState = FormWindowState.Minimized;

        public void RestoreWindow()
        {
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                webView = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(webView);
                await webView.EnsureCoreWebView2Async();
                Map(new Uri(PageOrigin).Host, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"));
                Map("handlers.nucleus.example", Nucleus.Gaming.GameManager.Instance.GetJsScriptsPath());
                foreach (var (host, folder) in NucleusPaths.Served)
                    Map(host, folder);
                transport = new WebView2Transport(webView.CoreWebView2, Host, PageOrigin);
                webView.CoreWebView2.NavigationCompleted += (s, a) => PageState = a.IsSuccess ? UiPageState.Ready : UiPageState.Unavailable;
                webView.CoreWebView2.Navigate(PageOrigin + "index.html");
            }
            catch (Exception ex)
            {
                // No WebView2 runtime (or its loader) on this machine.
                ServiceLog.Warn("the page is unavailable: WebView2 could not start", ex);
                PageState = UiPageState.Unavailable;
                if (webView != null)
                {
                    Controls.Remove(webView);
                }
                Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "The page is unavailable: WebView2 could not start." });
            }
        }

        private void Map(string host, string folder)
        {
            Directory.CreateDirectory(folder);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.Allow);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            transport?.Dispose();
            root.Dispose();
            base.OnFormClosed(e);
        }
    }
}
