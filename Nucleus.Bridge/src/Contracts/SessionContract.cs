using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Nucleus.Bridge.Contracts;
/// <summary>The running game session: starting, watching and stopping it.</summary>
[BridgeService("session")]
public interface ISessionService
{
    SessionSnapshot Get();

    /// <summary>The log of the current or last session.</summary>
    List<SessionLogEntry> GetLog();

    /// <summary>Starts the game with the committed setup.</summary>
    SessionSnapshot Play();

    SessionSnapshot Stop();

    /// <summary>Runs an action on the running session.</summary>
    SessionSnapshot RunAction(SessionActionRequest request);

    /// <summary>Restarts one player's game instance.</summary>
    Task<SessionSnapshot> RestartInstance(RestartInstanceRequest request);
}
/// <summary>The session as it stands.</summary>
public sealed class SessionSnapshot
{
    public SessionState State { get; set; }

    public string? GameId { get; set; }

    public string? GameName { get; set; }

    public DateTime? StartedAt { get; set; }

    public bool InputsLocked { get; set; }

    /// <summary>Why the last session failed, if it did.</summary>
    public string? Error { get; set; }

    public string? ErrorDetails { get; set; }

    public List<SessionActionInfo> Actions { get; set; } = new();

    public string? StopHotkey { get; set; }

    /// <summary>The key that locks and unlocks the inputs.</summary>
    public string LockInputsKey { get; set; } = "End";

    /// <summary>The summary of the session that ended last, if any.</summary>
    public SessionSummary? LastSession { get; set; }

    /// <summary>The game instances; none outside a session.</summary>
    public List<SessionInstance>? Instances { get; set; }

    /// <summary>Why instances cannot be restarted now, if they cannot.</summary>
    public string? RestartRefusal { get; set; }
}
/// <summary>Where a session stands.</summary>
public enum SessionState
{
    None,
    Open,
    Initializing,
    Running,
    Closing
}
/// <summary>An action on the running session.</summary>
public enum SessionAction
{
    ToggleTopmost,
    SetFocus,
    ResetWindows,
    CutscenesMode,
    SwitchLayout,
    ShortcutsReminder,
    SwitchMergerForeground
}
/// <summary>A session action and whether it can run now.</summary>
public sealed class SessionActionInfo
{
    public SessionAction Action { get; set; }

    public string Label { get; set; } = "";

    public string? Hotkey { get; set; }

    public bool Available { get; set; }
}
/// <summary>A session action to run.</summary>
public sealed class SessionActionRequest
{
    public SessionAction Action { get; set; }
}
/// <summary>A player's game instance to restart.</summary>
public sealed class RestartInstanceRequest
{
    /// <summary>1-based.</summary>
    public int PlayerNumber { get; set; }
}
/// <summary>A player's game instance.</summary>
public sealed class SessionInstance
{
    /// <summary>1-based.</summary>
    public int PlayerNumber { get; set; }

    public string? Nickname { get; set; }

    public int ScreenIndex { get; set; }

    public Rect Bounds { get; set; } = new();

    public InstanceStage Stage { get; set; }

    public int? ProcessId { get; set; }

    public bool Crashed { get; set; }

    /// <summary>Whether restarting the instance was given up.</summary>
    public bool RestartFailed { get; set; }

    public List<DeviceKind> Devices { get; set; } = new();
}
/// <summary>Where a game instance stands.</summary>
public enum InstanceStage
{
    NotStarted,
    Starting,
    Running,
    Restarting,
    Exited
}
/// <summary>A line of the session log.</summary>
public sealed class SessionLogEntry
{
    /// <summary>Rises by one with every entry.</summary>
    public long Seq { get; set; }

    public DateTime At { get; set; }

    public SessionLogLevel Level { get; set; }

    /// <summary>The player the entry is about, if any.</summary>
    public int? PlayerNumber { get; set; }

    public string Text { get; set; } = "";
}
/// <summary>How a session log entry reads.</summary>
public enum SessionLogLevel
{
    Info,
    Success,
    Warning,
    Error
}
/// <summary>What a session that ended was.</summary>
public sealed class SessionSummary
{
    public string GameId { get; set; } = "";

    public string GameName { get; set; } = "";

    public DateTime StartedAt { get; set; }

    public DateTime EndedAt { get; set; }

    /// <summary>Whether the game was started.</summary>
    public bool Launched { get; set; }

    public List<SessionSummaryPlayer> Players { get; set; } = new();

    public string? Error { get; set; }

    /// <summary>The first error entries of the log.</summary>
    public List<SessionLogEntry> Errors { get; set; } = new();

    /// <summary>The number of error entries, including those left out of <see cref="Errors"/>.</summary>
    public int ErrorCount { get; set; }
}
/// <summary>A player of a session that ended.</summary>
public sealed class SessionSummaryPlayer
{
    public int Number { get; set; }

    public string? Nickname { get; set; }

    public int ScreenIndex { get; set; }

    public List<SessionSummaryDevice> Devices { get; set; } = new();
}
/// <summary>A device of a player of a session that ended.</summary>
public sealed class SessionSummaryDevice
{
    public DeviceKind Kind { get; set; }

    public string Name { get; set; } = "";

    public bool Guest { get; set; }
}
/// <summary>Raised when the session changes.</summary>
[BridgeEvent("session.changed", Invalidates = ["session.get"])]
public sealed class SessionChanged
{
    public SessionSnapshot Snapshot { get; set; } = new();
}
/// <summary>New entries of the session log.</summary>
[BridgeEvent("session.logAppended")]
public sealed class SessionLogAppended
{
    public List<SessionLogEntry> Entries { get; set; } = new();
}
/// <summary>A message the game session shows on screen.</summary>
[BridgeEvent("session.notice")]
public sealed class SessionNotice
{
    public string Text { get; set; } = "";

    /// <summary>How long the message shows.</summary>
    public int DurationMs { get; set; }
}
