using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Setup;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Session;

/// <summary>
/// The pure half of the restart endpoint's behavior. Nothing in here touches a session,
/// a handler, or a process: each method answers one small question on its own.
/// </summary>
internal static class InstanceRestart
{
    /// <summary>
    /// Why restarting is refused right now, as a bridge exception.
    /// </summary>
    public static BridgeException Refusal(string reason)
    {
        // The four conflict reasons keep their code. Any other reason, including null, becomes an
        // internal failure, with "unknown" in place of null.
        switch (reason)
        {
            case "noSession":
                return SetupSession.Conflict(reason, I18n.T("host.session.restart.noSession"));
            case "notReady":
                return SetupSession.Conflict(reason, I18n.T("host.session.restart.notReady"));
            case "busy":
                return SetupSession.Conflict(reason, I18n.T("host.session.restart.busy"));
            case "notSupported":
                return SetupSession.Conflict(reason, I18n.T("host.session.restart.notSupported"));
            case "unknownPlayer":
                return new BridgeException(BridgeErrorKind.UnknownPlayer,
                    I18n.T("host.session.restart.unknownPlayer"), new { reason });
            default:
                return new BridgeException(BridgeErrorKind.Internal,
                    I18n.T("host.session.restart.failed"), new { reason = reason ?? "unknown" });
        }
    }

    /// <summary>
    /// Why restarting is refused at the moment of the asking, or null when it can go ahead.
    /// </summary>
    public static string RefusalNow(bool sessionLive, bool setupFinished, bool restartRunning,
        bool processChangesAtEnd, bool cantRestartInstances, bool reLaunchByItself)
    {
        // Checks run in this order, so when several apply the earliest reason is the one reported.
        if (!sessionLive)
            return "noSession";
        if (!setupFinished)
            return "notReady";
        if (restartRunning)
            return "busy";
        // Allowed only when process changes are not deferred to the end and instances either can
        // be restarted or relaunch by themselves.
        if (!processChangesAtEnd && !(cantRestartInstances && !reLaunchByItself))
            return null;
        return "notSupported";
    }

    /// <summary>
    /// The stage an instance reports while a restart is taking it down; otherwise the
    /// observed stage stands.
    /// </summary>
    public static InstanceStage Stage(InstanceStage observed, bool restarting)
    {
        // Restarting hides Exited, so an instance being taken down does not count as crashed when
        // this stage feeds Crashed.
        return restarting ? InstanceStage.Restarting : observed;
    }

    /// <summary>
    /// Whether an instance counts as crashed: it has exited, and with an error.
    /// </summary>
    public static bool Crashed(InstanceStage stage, bool exitedWithError)
    {
        return stage == InstanceStage.Exited && exitedWithError;
    }
}
