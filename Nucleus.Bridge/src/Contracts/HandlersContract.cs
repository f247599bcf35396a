using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Nucleus.Bridge.Contracts;
/// <summary>The installed game handlers and the hub they come from.</summary>
[BridgeService("handlers")]
public interface IHandlersService
{
    /// <summary>The handlers installed on this machine.</summary>
    List<InstalledHandler> ListInstalled();

    /// <summary>The handler files that could not be loaded.</summary>
    List<HandlerFileError> ListErrors();

    /// <summary>Downloads and installs a handler from the hub.</summary>
    Task<InstallResult> Install(InstallHandlerRequest request, CancellationToken cancellationToken);

    /// <summary>Installs the hub's latest handler for an installed game.</summary>
    Task<InstallResult> Update(GameRequest request, CancellationToken cancellationToken);

    /// <summary>Installs a handler package from a local file.</summary>
    Task<InstallResult> InstallFromFile(InstallFromFileRequest request);

    /// <summary>Checks the hub for newer versions of the installed handlers.</summary>
    Task CheckUpdates();

    /// <summary>The screenshot addresses of a hub handler.</summary>
    Task<List<string>> Screenshots(HubHandlerRequest request);

    /// <summary>Whether the hub can be reached.</summary>
    Task<bool> CheckHub(CheckHubRequest request);
}
/// <summary>A handler installed on this machine.</summary>
public sealed class InstalledHandler
{
    public string GameId { get; set; } = "";

    public string GameName { get; set; } = "";

    /// <summary>The hub id, for handlers that came from the hub.</summary>
    public string? HandlerId { get; set; }

    public int? Version { get; set; }

    /// <summary>Whether the game is in the library.</summary>
    public bool InLibrary { get; set; }
}
/// <summary>A handler file that could not be loaded.</summary>
public sealed class HandlerFileError
{
    public string File { get; set; } = "";

    public string? GameName { get; set; }

    public string? GameId { get; set; }

    /// <summary>Whether the previously loaded version of the handler is still in use.</summary>
    public bool PreviousVersionInUse { get; set; }

    public string Error { get; set; } = "";
}
/// <summary>A hub handler to install.</summary>
public sealed class InstallHandlerRequest
{
    public string HandlerId { get; set; } = "";
}
/// <summary>A handler package on disk to install.</summary>
public sealed class InstallFromFileRequest
{
    public string Path { get; set; } = "";

    /// <summary>Whether an installed handler of the same game may be replaced.</summary>
    public bool Overwrite { get; set; }
}
/// <summary>The game a handler install made available.</summary>
public sealed class InstallResult
{
    public string GameId { get; set; } = "";

    public string GameName { get; set; } = "";

    public string? ExecutableName { get; set; }

    /// <summary>Every executable name the handler accepts.</summary>
    public List<string> ExecutableNames { get; set; } = new();

    /// <summary>Whether the game is already in the library.</summary>
    public bool InLibrary { get; set; }

    /// <summary>A folder that probably holds the game, if one was found.</summary>
    public string? SuggestedFolder { get; set; }
}
/// <summary>A handler on the hub.</summary>
public sealed class HubHandlerRequest
{
    public string HandlerId { get; set; } = "";
}
/// <summary>How to check the hub.</summary>
public sealed class CheckHubRequest
{
    /// <summary>Whether to ask the hub again instead of using the last answer.</summary>
    public bool Force { get; set; }
}
/// <summary>Where a handler install stands.</summary>
public enum HandlerInstallStage
{
    Downloading,
    Installing,
    Ready,
    Failed
}
/// <summary>Progress of a handler install.</summary>
[BridgeEvent("handlers.progress")]
public sealed class HandlerProgress
{
    /// <summary>The file path or hub handler id being installed.</summary>
    public string Source { get; set; } = "";

    public string? GameId { get; set; }

    public HandlerInstallStage Stage { get; set; }

    public int? Percent { get; set; }

    public string? Error { get; set; }
}
/// <summary>Raised when installed handlers are added, changed or removed.</summary>
[BridgeEvent("handlers.changed", Invalidates = ["handlers.listInstalled", "handlers.listErrors"])]
public sealed class HandlersChanged
{
    /// <summary>The games whose handler changed; empty when unknown.</summary>
    public List<string> GameIds { get; set; } = new();

    /// <summary>The handlers a folder scan reloaded, if any.</summary>
    public List<ReloadedHandler>? Reloaded { get; set; }
}
/// <summary>A handler reloaded from the handlers folder.</summary>
public sealed class ReloadedHandler
{
    public string GameId { get; set; } = "";

    public string GameName { get; set; } = "";

    public HandlerReloadKind Kind { get; set; }
}
/// <summary>What happened to a reloaded handler.</summary>
public enum HandlerReloadKind
{
    Added,
    Updated,
    Fixed,
    Removed
}
