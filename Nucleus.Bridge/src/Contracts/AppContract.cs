namespace Nucleus.Bridge.Contracts;
/// <summary>The launcher itself: the handshake, its facts, and opening links and folders.</summary>
[BridgeService("app")]
public interface IAppService
{
    /// <summary>The version handshake.</summary>
    HelloResponse Hello();

    /// <summary>Launcher facts for the home screen and the About panel.</summary>
    AppInfo GetInfo();

    /// <summary>Opens a link in the system browser.</summary>
    void OpenExternal(OpenExternalRequest request);

    /// <summary>Opens a folder in Explorer.</summary>
    void OpenPath(OpenPathRequest request);
}
/// <summary>Result of the version handshake.</summary>
public sealed class HelloResponse
{
    /// <summary>The protocol version the launcher speaks.</summary>
    public int ProtocolVersion { get; set; }

    /// <summary>Launcher application version, for display only.</summary>
    public string AppVersion { get; set; } = "";

    /// <summary>The bridge's compatibility hash.</summary>
    public string ContractHash { get; set; } = "";

    /// <summary>Whether handler scripts may use the browser's developer tools.</summary>
    public bool Debug { get; set; }
}
/// <summary>Launcher facts shown on the home screen and the About panel.</summary>
public sealed class AppInfo
{
    /// <summary>Launcher application version, for display only.</summary>
    public string AppVersion { get; set; } = "";

    /// <summary>Where the launcher is installed.</summary>
    public string InstallPath { get; set; } = "";

    /// <summary>Where game handlers are stored.</summary>
    public string HandlersPath { get; set; } = "";

    /// <summary>The address of the content hub.</summary>
    public string HubUrl { get; set; } = "";

    /// <summary>The installed WebView2 runtime version.</summary>
    public string WebViewVersion { get; set; } = "";

    /// <summary>Whether the last library refresh succeeded.</summary>
    public bool HubOnline { get; set; }

    /// <summary>Whether a library refresh is running or has completed once. Lets the interface tell "checking" from "offline".</summary>
    public bool HubChecked { get; set; }

    /// <summary>Whether the launcher is running elevated.</summary>
    public bool IsAdmin { get; set; }

    /// <summary>The game page to open on startup, if any.</summary>
    public string? StartupGameId { get; set; }
}
/// <summary>Raised when a library refresh succeeds or fails, so the interface always reflects the real state.</summary>
[BridgeEvent("app.hubStatusChanged", Invalidates = ["app.getInfo", "library.list", "library.get"])]
public sealed class HubStatusChanged
{
    /// <summary>
    /// Same meaning as AppInfo.HubOnline: whether the last library refresh succeeded.
    /// </summary>
    public bool Online { get; set; }
}
/// <summary>A link to open in the system browser.</summary>
public sealed class OpenExternalRequest
{
    /// <summary>
    /// Initialized to empty and not annotated nullable, so the wire type is a non-nullable string.
    /// </summary>
    public string Url { get; set; } = "";
}
/// <summary>A folder to open in Explorer.</summary>
public sealed class OpenPathRequest
{
    /// <summary>
    /// Non-nullable with an empty default, so the wire type is a plain string.
    /// </summary>
    public string Path { get; set; } = "";
}
