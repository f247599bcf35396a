/*
 * Answers the bridge's app calls from the web page. Hello returns the protocol version, the
 * assembly version and the host's contract hash, which lets the page check that both sides agree.
 * GetInfo gathers the install and handler paths, the hub state, the WebView2 version and whether
 * the process runs elevated. OpenExternal and OpenPath hand links and folders over to the shell.
 */
using System;
using System.Diagnostics;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Library;
using Nucleus.Coop.Services.Setup;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>The "app" service: the version handshake, the launcher's facts, and opening links and folders.</summary>
    internal sealed class AppService : IAppService
    {
        private readonly BridgeHost host;
        private readonly NucleusCore core;
        /// <summary>
        /// Called on each GetInfo, so it reports the version at that moment; a null result becomes
        /// an empty string.
        /// </summary>
        private readonly Func<string> webViewVersion;

        public AppService(BridgeHost host, NucleusCore core, Func<string> webViewVersion)
        {
            this.host = host;
            this.core = core;
            this.webViewVersion = webViewVersion;
        }

        /// <summary>
        /// Read from this assembly's version on each use.
        /// </summary>
        private static string AppVersion => typeof(AppService).Assembly.GetName().Version.ToString();

        public HelloResponse Hello() => new HelloResponse
        {
            ProtocolVersion = BridgeHost.ProtocolVersion,
            AppVersion = AppVersion,
            ContractHash = host.ContractHash,
            Debug = App_Misc.DebugLog,
        };

        public AppInfo GetInfo() => new AppInfo
        {
            AppVersion = AppVersion,
            InstallPath = AppDomain.CurrentDomain.BaseDirectory,
            HandlersPath = GameManager.Instance.GetJsScriptsPath(),
            HubUrl = core.Hub.SiteUrl,
            WebViewVersion = webViewVersion() ?? "",
            HubOnline = core.HubStatus.IsOnline,
            HubChecked = Nucleus.Gaming.Coop.Generic.Hub.Checked,
            IsAdmin = SetupChecks.IsAdministrator.Value,
        };

        public void OpenExternal(OpenExternalRequest request)
        {
            // Only absolute http and https links pass. Anything else, such as a relative path or
            // another scheme, is refused with InvalidParams and the reason badParams before any
            // process starts.
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new BridgeException(BridgeErrorKind.InvalidParams, "Not an http(s) link: " + request.Url, new { reason = "badParams" });
            // With UseShellExecute, the system opens the link in its default handler for http(s).
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        public void OpenPath(OpenPathRequest request) => GameMenuActions.OpenFolder(request.Path);
    }
}
