/*
 * Runs one co-op game session at a time on top of the setup state. Play commits the setup, starts
 * the engine handler and minimizes the host window, then a 500 ms timer polls the engine and posts
 * state changes to the UI thread. When the handler ends, Finish records a summary and restores the
 * window. Stop, RunAction and RestartInstance hand their work to the engine off the host thread
 * and return a fresh snapshot at once. Build makes each snapshot from this class's fields plus
 * live engine statics, and EmitIfChanged publishes it only when its JSON differs or a caller
 * forces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Forms;
using Nucleus.Coop.Services.Notices;
using Nucleus.Coop.Services.Runtime;
using Nucleus.Coop.Services.Setup;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Controls;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.InputManagement;
using Nucleus.Gaming.Localization;
using Nucleus.Gaming.Managers;
using Nucleus.Gaming.Tools.AsyncWindowsDispatcher;
using Nucleus.Gaming.Tools.GlobalWindowMethods;
using Newtonsoft.Json;

namespace Nucleus.Coop.Services.Session
{
    /// <summary>
    /// Session domain brain: coordinates the setup
    /// state and drives the runtime engine through its facades — no engine code is
    /// rewritten, selection/blocking dialogs are replaced by bridge commands. Exactly
    /// one session at a time; SetupSession rejects structural changes while active.
    /// </summary>
    internal sealed class SessionService : ISessionService
    {
        private readonly SetupSession setup;
        private readonly IBridgeEvents events;
        private readonly IHostShell shell;
        private readonly NoticeBoard notices;
        private readonly SessionLog log;

        private SessionState? active;            // null = idle
        /// <summary>
        /// Engine handler of the running session, captured after launch; cleared by Finish, so a
        /// null here with a non-null state means launch has not finished or failed.
        /// </summary>
        private IGameHandler handler;
        private DateTime? startedAt;
        /// <summary>
        /// Last error text and its optional details; Build only sends the details when an error
        /// text is set.
        /// </summary>
        private string lastError;
        private string lastErrorDetails;
        /// <summary>
        /// Game identity and players are copied at Play so the summary built in Finish still has
        /// them after the setup is reset.
        /// </summary>
        private string sessionGameId = "";
        private string sessionGameName = "";
        private List<SessionSummaryPlayer> sessionPlayers = new List<SessionSummaryPlayer>();
        private SessionSummary lastSession;
        /// <summary>
        /// Set once the poll sees the Initializing to Running step; goes into the session summary.
        /// </summary>
        private bool reachedRunning;
        /// <summary>
        /// JSON of the last emitted snapshot, compared by EmitIfChanged to drop unchanged polls.
        /// </summary>
        private string lastSignature;
        private int endedOnce;                // 0/1: finish once per session
        private int pollQueued;               // 0/1: coalesce posted polls
        /// <summary>
        /// Created disabled; Play starts it at a 500 ms period and Finish stops it, so polls only
        /// run during a session.
        /// </summary>
        private readonly System.Threading.Timer pollTimer;

        public SessionService(SetupSession setup, IBridgeEvents events,
            IHostShell shell, NoticeBoard notices = null)
        {
            this.setup = setup;
            this.events = events;
            this.shell = shell;
            this.notices = notices;
            log = new SessionLog(events);
            pollTimer = new System.Threading.Timer(_ => OnPoll(), null, Timeout.Infinite,
                Timeout.Infinite);
            // Opening or closing the setup always republishes, even if the JSON were equal.
            setup.OpenChanged += () => EmitIfChanged(force: true);
            setup.AutoPlayRequested = AutoPlay;
            // OSD messages are forwarded to clients only while a session is active; empty texts
            // are dropped.
            WPF_OSD.MessageShown += (duration, text) =>
            {
                if (active != null && !string.IsNullOrEmpty(text))
                {
                    events.Emit(new SessionNotice { Text = text, DurationMs = duration });
                }
            };
        }

        public SessionSnapshot Get() => Build();

        public List<SessionLogEntry> GetLog() => log.Entries();

        /// <summary>
        /// Refusals throw before any state changes. Past them, the order matters: outcome fields
        /// are reset, the session is marked active, then the engine is started.
        /// </summary>
        public SessionSnapshot Play()
        {
            if (active != null)
            {
                throw SetupSession.Conflict("sessionRunning", I18n.T("host.session.errors.alreadyRunning"));
            }
            setup.EnsureOpen();
            // The committed setup state is what decides CanPlay and supplies the game and players
            // recorded for the summary.
            var setupState = setup.CommitCommand();
            if (!setupState.Flow.CanPlay)
            {
                throw SetupSession.Conflict("cannotPlay", I18n.T("host.session.errors.notReady"));
            }
            // A new session discards the previous outcome entirely.
            lastError = null;
            lastErrorDetails = null;
            lastSession = null;
            sessionGameId = setupState.GameId;
            sessionGameName = setupState.GameName;
            sessionPlayers = SessionSummaryBuilder.Players(setupState);
            reachedRunning = false;
            // Launch notices are scoped to the session that emitted them.
            notices?.TakeLaunchFailure();
            log.Clear();
            log.Start();
            // Marked active before the engine starts, so setup changes made during launch are
            // already refused.
            setup.SessionActive = true;
            active = SessionState.Initializing;
            startedAt = DateTime.UtcNow;
            // Re-arms the finish-once guard left at 1 by the previous session's end.
            Interlocked.Exchange(ref endedOnce, 0);
            try
            {
                // Registers OnHandlerEnded as the engine's end callback before reading the handler
                // it created.
                GameProfile.InitializeHandlerStartup(OnHandlerEnded);
                handler = GameProfile.I_GameHandler;
            }
            catch (Exception ex)
            {
                ServiceLog.Error("session: launch failed", ex);
                lastError = ex.Message;
                // Finish returns the service to idle, restores the window and records a summary
                // that carries the launch error.
                Finish();
                throw new BridgeException(BridgeErrorKind.Conflict,
                    I18n.T("host.session.errors.startFailed", new { reason = ex.Message }),
                    new { reason = "launchFailed" });
            }
            shell.MinimizeWindow();
            // Polling starts only after a successful launch; the first tick comes 500 ms later.
            pollTimer.Change(500, 500);
            EmitIfChanged(force: true);
            return Build();
        }

        /// <summary>
        /// Assigned to setup.AutoPlayRequested; a refused Play is only logged, other exceptions are
        /// not caught here.
        /// </summary>
        private void AutoPlay()
        {
            try
            {
                Play(); // already on the host UI thread
            }
            catch (BridgeException ex)
            {
                ServiceLog.Info("session: profile auto play not started: " + ex.Message);
            }
        }

        public SessionSnapshot Stop()
        {
            if (active == null || handler == null)
            {
                throw SetupSession.Conflict("noSession", I18n.T("host.session.errors.notRunning"));
            }
            // A second Stop while closing returns the current snapshot without calling End again.
            if (active == SessionState.Closing)
            {
                return Build(); // idempotent
            }
            if (LockInputRuntime.IsLocked)
            {
                throw SetupSession.Conflict("inputsLocked",
                    I18n.T("host.session.errors.inputsLocked",
                        new { key = App_Hotkeys.LockInputs }));
            }
            // The handler and state are captured so the posted check below works on this stop and
            // can restore the state it replaced.
            var stopping = handler;
            var previous = active.Value;
            active = SessionState.Closing;
            EmitIfChanged(force: true);
            // End runs on the thread pool so the host thread is not blocked while the engine shuts
            // down.
            Task.Run(() =>
            {
                try
                {
                    stopping.End(true);
                }
                catch (Exception ex)
                {
                    ServiceLog.Error("session: End failed", ex);
                }
                setup.Post(() =>
                {
                    // The engine can refuse to stop (e.g. while inputs are locked):
                    // End has no refusal signal, such a refusal is indistinguishable
                    // from "in progress" — so once End has returned and the handler
                    // still runs, the session is alive again: reopen the stop action.
                    if (!stopping.HasEnded && active == SessionState.Closing && handler == stopping)
                    {
                        active = previous;
                        lastError = I18n.T("host.session.errors.stopLocked");
                        EmitIfChanged(force: true);
                    }
                });
            });
            return Build();
        }

        /// <summary>
        /// Can be reached from the engine callback and from the poll; the exchange lets only the
        /// first caller of a session post Finish, which then runs on the UI thread.
        /// </summary>
        private void OnHandlerEnded()
        {
            if (Interlocked.Exchange(ref endedOnce, 1) == 0)
            {
                setup.Post(Finish);
            }
        }

        private void Finish()
        {
            // The timer stops first so no further poll is queued while the session is being torn
            // down.
            pollTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (handler is GenericGameHandler generic
                && !string.IsNullOrEmpty(generic.error))
            {
                // An error text left on the engine handler replaces any earlier one for the
                // summary.
                lastError = generic.error;
            }
            // Launch failures are not runtime error values — surface them as the
            // session error.
            var launchFailure = notices?.TakeLaunchFailure();
            if (launchFailure != null)
            {
                lastErrorDetails = launchFailure;
                if (lastError == null)
                {
                    lastError = I18n.T("host.session.errors.launchFailed");
                }
            }
            // Built before the fields below are cleared; startedAt falls back to now, giving a
            // zero-length session if it was never set.
            lastSession = SessionSummaryBuilder.Build(sessionGameId, sessionGameName,
                startedAt ?? DateTime.UtcNow, DateTime.UtcNow, reachedRunning,
                sessionPlayers, lastError, log.Entries());
            // The engine's static handler is cleared too, so GameProfile no longer refers to the
            // ended run.
            GameProfile.I_GameHandler = null;
            handler = null;
            active = null;
            setup.SessionActive = false;
            log.Stop();
            try
            {
                setup.ResetAfterSession();
            }
            catch (Exception ex)
            {
                // failure must stay visible: the window is restored either way
                ServiceLog.Error("session: setup reset failed", ex);
            }
            shell.RestoreWindow();
            setup.ProfilesChanged(); // the session may have saved/merged profiles
            EmitIfChanged(force: true);
        }

        /// <summary>
        /// Runs on a timer thread; all state reads and changes happen in the posted callback on the
        /// UI thread.
        /// </summary>
        private void OnPoll()
        {
            // posts are coalesced: at most one poll queued on the UI thread
            if (Interlocked.Exchange(ref pollQueued, 1) == 0)
            {
                setup.Post(() =>
                {
                    // The flag is cleared before the work so the next tick can queue again even if
                    // this callback returns early.
                    Interlocked.Exchange(ref pollQueued, 0);
                    if (active == null)
                    {
                        return;
                    }
                    // Initializing → Running once the profile save has run.
                    if (active == SessionState.Initializing && GameProfile.Saved)
                    {
                        active = SessionState.Running;
                        reachedRunning = true;
                    }
                    // Also catches an end the callback did not report; a finish already claimed is
                    // skipped here, and OnHandlerEnded guards it again.
                    if (handler != null && handler.HasEnded
                        && Volatile.Read(ref endedOnce) == 0)
                    {
                        OnHandlerEnded();
                    }
                    // Not forced: a poll that changes nothing emits no event.
                    EmitIfChanged();
                });
            }
        }

        /// <summary>
        /// Checks the engine's static handler rather than the captured one, since the hotkey
        /// functions act on that instance.
        /// </summary>
        public SessionSnapshot RunAction(SessionActionRequest request)
        {
            if (active == null || GenericGameHandler.Instance == null
                || GenericGameHandler.Instance.HasEnded)
            {
                throw SetupSession.Conflict("noSession", I18n.T("host.session.errors.notRunning"));
            }
            // Availability comes from the same list the snapshot shows, so clients and this check
            // agree.
            var info = Actions().First(a => a.Action == request.Action);
            if (!info.Available)
            {
                throw SetupSession.Conflict("notAvailable",
                    I18n.T("host.session.errors.actionUnavailable", new { action = info.Label }));
            }
            // The locked-input state blocks runtime actions, except the cutscenes mode.
            if (LockInputRuntime.IsLocked && request.Action != SessionAction.CutscenesMode)
            {
                throw SetupSession.Conflict("inputsLocked",
                    I18n.T("host.session.errors.inputsLocked",
                        new { key = App_Hotkeys.LockInputs }));
            }
            var act = HotkeyFunction(request.Action);
            // The hotkey functions are STA-affine: an MTA host thread would block forever.
            var actionThread = new Thread(() =>
            {
                try
                {
                    act();
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn($"session: action {request.Action} failed", ex);
                }
            })
            { IsBackground = true, Name = "Nucleus session action" };
            // Returns as soon as the thread starts; the action's effects show up in later polls.
            actionThread.SetApartmentState(ApartmentState.STA);
            actionThread.Start();
            return Build();
        }

        /// <summary>Async so a restart request can await off the host thread;
        /// refusals throw synchronously before the first await.</summary>
        public async Task<SessionSnapshot> RestartInstance(RestartInstanceRequest request)
        {
            // Active includes the Initializing phase.
            if (active == null || active == SessionState.Closing
                || !(handler is GenericGameHandler generic) || generic.HasEnded)
            {
                throw InstanceRestart.Refusal("noSession");
            }
            var players = generic.profile?.DevicesList;
            // PlayerNumber is 1-based as sent in Instances, so player 2 gives index 1; a null
            // request gives -1 and is refused as unknownPlayer.
            var index = (request?.PlayerNumber ?? 0) - 1;
            if (players == null || index < 0 || index >= players.Count)
            {
                throw InstanceRestart.Refusal("unknownPlayer");
            }
            var playerId = players[index].PlayerID;
            // Off the host thread: the restart request may take seconds.
            var (accepted, code) = await Task.Run(() =>
            {
                var result = GlobalWindowMethods.RequestInstanceRestart(playerId, out var refusalCode);
                return (result, refusalCode);
            });
            if (!accepted)
            {
                // The refusal code comes from the engine and is passed on to the caller unchanged.
                ServiceLog.Info($"session: restart of player {index + 1} refused ({code})");
                throw InstanceRestart.Refusal(code);
            }
            ServiceLog.Info($"session: restart of player {index + 1} requested");
            EmitIfChanged(force: true);
            return Build();
        }

        /// <summary>
        /// Gives clients the refusal a restart would get now, so they can disable it in advance;
        /// "noSession" when there is no game info or the handler has ended.
        /// </summary>
        private static string RestartRefusal(SessionState? state, GenericGameHandler generic)
        {
            var info = generic?.CurrentGameInfo;
            if (info == null || generic.HasEnded)
            {
                return "noSession";
            }
            // Initializing counts as an active runtime state here.
            return InstanceRestart.RefusalNow(
                state == SessionState.Running || state == SessionState.Initializing,
                GameProfile.Saved,
                GlobalWindowMethods.RestartThreadIsRunning,
                info.ProcessChangesAtEnd,
                info.CantRestartInstances,
                info.GameReLaunchByItself);
        }

        /// <summary>
        /// SwitchMergerForeground, and any value not listed, falls through to the default switch of
        /// the merger's focused child.
        /// </summary>
        private static Action HotkeyFunction(SessionAction action)
        {
            switch (action)
            {
                case SessionAction.ToggleTopmost:
                    return GlobalWindowMethods.ShowHideWindows;
                case SessionAction.SetFocus:
                    return () =>
                    {
                        GlobalWindowMethods.ChangeForegroundWindow();
                        Globals.MainOSD?.Show(2000, I18n.T("engine.osd.windowsUnfocused"));
                    };
                case SessionAction.ResetWindows:
                    // Only raises the engine flag; the engine does the reset itself.
                    return () => GlobalWindowMethods.ResetingWindows = true;
                case SessionAction.CutscenesMode:
                    return GlobalWindowMethods.ToggleCutScenesMode;
                case SessionAction.SwitchLayout:
                    return GlobalWindowMethods.SwitchLayout;
                case SessionAction.ShortcutsReminder:
                    return () =>
                    {
                        // Iterates a copy of the reminder list; with no engine instance it loops
                        // over an empty list.
                        foreach (var reminder in GenericGameHandler.Instance?.shortcutsReminders.ToList()
                            ?? new List<ShortcutsReminder>())
                        {
                            reminder.Toggle(7);
                        }
                    };
                default:
                    return () => WindowsMerger.Instance?.SwitchChildFocus();
            }
        }

        /// <summary>
        /// Formats a modifier and key pair: ["Ctrl","T"] gives "Ctrl+T", ["None","T"] or ["","T"]
        /// gives "T", and a missing or empty key gives null.
        /// </summary>
        private static string Hotkey(string[] keys) =>
            keys != null && keys.Length >= 2 && !string.IsNullOrEmpty(keys[1])
                ? (!string.IsNullOrEmpty(keys[0]) && keys[0] != "None"
                    ? keys[0] + "+" + keys[1] : keys[1])
                : null;

        /// <summary>
        /// Two levels of availability: runtime needs a live, non-closing session with an engine
        /// handler that has not ended; gameLoaded also needs the profile save that marks Running.
        /// </summary>
        private List<SessionActionInfo> Actions()
        {
            var gameHandler = GenericGameHandler.Instance;
            var runtime = active != null && active != SessionState.Closing
                          && gameHandler != null && !gameHandler.HasEnded;
            var gameLoaded = runtime && GameProfile.Saved;
            // This order is the order clients receive; RunAction looks entries up by action, not
            // by position.
            return new List<SessionActionInfo>
            {
                ActionInfo(
                    SessionAction.ToggleTopmost, I18n.T("host.session.actions.toggleTopmost"), App_Hotkeys.TopMost, runtime),
                ActionInfo(
                    SessionAction.SetFocus, I18n.T("host.session.actions.setFocus"), App_Hotkeys.SetFocus, runtime),
                ActionInfo(
                    SessionAction.ResetWindows, I18n.T("host.session.actions.resetWindows"), App_Hotkeys.ResetWindows, runtime),
                // cutscenes + layout poll the live game process: only while a game
                // is genuinely loaded
                ActionInfo(
                    SessionAction.CutscenesMode, I18n.T("host.session.actions.cutscenesMode"), App_Hotkeys.CutscenesMode, gameLoaded),
                ActionInfo(
                    SessionAction.SwitchLayout, I18n.T("host.session.actions.switchLayout"), App_Hotkeys.SwitchLayout, gameLoaded),
                ActionInfo(
                    SessionAction.ShortcutsReminder, I18n.T("host.session.actions.shortcutsReminder"), App_Hotkeys.ShortcutsReminder, runtime && gameHandler.shortcutsReminders.Count > 0),
                ActionInfo(SessionAction.SwitchMergerForeground,
                    I18n.T("host.session.actions.switchMergerForeground"),
                    App_Hotkeys.SwitchMergerForeGroundChild,
                    runtime && WindowsMerger.Instance != null)
            };
        }

        /// <summary>
        /// The hotkey text comes from Hotkey, so an unbound action has a null hotkey but can still
        /// be available.
        /// </summary>
        internal static SessionActionInfo ActionInfo(SessionAction action, string label, string[] keys, bool available) =>
            new SessionActionInfo
            {
                Action = action,
                Label = label,
                Hotkey = SessionService.Hotkey(keys),
                Available = available
            };

        /// <summary>
        /// Pure read of current state; Get, Play, Stop and the poll all return or emit this same
        /// shape.
        /// </summary>
        private SessionSnapshot Build()
        {
            var game = setup.Game
                       ?? (active != null ? GameProfile.GameInfo : null); // during Initialize only
            var snapshot = new SessionSnapshot
            {
                State = active ?? (setup.IsOpen ? SessionState.Open : SessionState.None),
                GameId = game?.GameGuid,
                GameName = game?.Game?.GameName,
                StartedAt = active != null ? startedAt : null,
                InputsLocked = LockInputRuntime.IsLocked,
                Error = lastError,
                ErrorDetails = lastError != null ? lastErrorDetails : null,
                Actions = Actions(),
                StopHotkey = Hotkey(App_Hotkeys.StopSession),
                LockInputsKey = string.IsNullOrEmpty(App_Hotkeys.LockInputs) ? "End"
                    : App_Hotkeys.LockInputs,
                LastSession = lastSession
            };
            // Per-instance rows and the restart refusal are only filled in during a session with a
            // generic handler.
            if (active != null && handler is GenericGameHandler generic)
            {
                snapshot.Instances = Instances(generic);
                snapshot.RestartRefusal = RestartRefusal(active, generic);
            }
            return snapshot;
        }

        /// <summary>
        /// Reads engine-owned player lists that can change while being read, so each step is
        /// defensive.
        /// </summary>
        private static List<SessionInstance> Instances(GenericGameHandler generic)
        {
            var result = new List<SessionInstance>();
            var players = generic.profile?.DevicesList;
            // which player's restart worker is running right now —
            // derived from GlobalWindowMethods state, not a guess
            var restartingPlayerId = GlobalWindowMethods.RestartingPlayerId;
            // The count is read again on every step, since the list can shrink while it is being
            // read.
            for (var i = 0; players != null && i < players.Count; i++)
            {
                PlayerInfo player;
                try
                {
                    player = players[i];
                }
                catch (ArgumentOutOfRangeException)
                {
                    break; // the list shrank under iteration
                }
                // A negative restarting ID means no restart worker is running, so no player
                // matches.
                var beingRestarted = restartingPlayerId >= 0
                    && player.PlayerID == restartingPlayerId;
                var stage = InstanceRestart.Stage(
                    StageOf(player, out var processId, out var exitedWithError),
                    beingRestarted);
                // PlayerNumber is the 1-based position RestartInstance expects back.
                var info = new SessionInstance
                {
                    PlayerNumber = i + 1,
                    Nickname = string.IsNullOrEmpty(player.Nickname) ? null : player.Nickname,
                    ScreenIndex = player.ScreenIndex,
                    Bounds = player.MonitorBounds.ToRect(),
                    Stage = stage,
                    ProcessId = processId,
                    Crashed = InstanceRestart.Crashed(stage, exitedWithError),
                    // PlayerID < 0 has no observable gave-up state
                    RestartFailed = !beingRestarted && player.PlayerID >= 0
                                    && GlobalWindowMethods.RestartGaveUp(player.PlayerID)
                };
                // The player's own device comes first, then one entry per guest, read from a copy
                // of the guest list.
                info.Devices.Add(DeviceIds.KindOf(player.InputType));
                foreach (var guest in player.InstanceGuests.ToList())
                {
                    info.Devices.Add(DeviceIds.KindOf(guest.InputType));
                }
                result.Add(info);
            }
            return result;
        }

        /// <summary>Best-effort lifecycle read: the process handle is engine-owned
        /// and a racing kill can throw; a failed read maps to exited.</summary>
        private static InstanceStage StageOf(PlayerInfo player, out int? processId,
            out bool exitedWithError)
        {
            processId = null;
            exitedWithError = false; // only a captured process reports this
            var processData = player.ProcessData;
            var process = processData?.Process;
            try
            {
                if (process != null)
                {
                    processId = process.Id;
                    if (process.HasExited)
                    {
                        exitedWithError = GlobalWindowMethods.ExitedWithError(process);
                        return InstanceStage.Exited;
                    }
                }
                else if (player.ProcessID != 0)
                {
                    // Without a captured process, a nonzero stored ProcessID is still reported as
                    // the instance's process.
                    processId = player.ProcessID;
                }
            }
            catch (Exception)
            {
                return InstanceStage.Exited;
            }
            // Only when nothing points to a process has the instance not started yet.
            if (processData == null && processId == null)
            {
                return InstanceStage.NotStarted;
            }
            return processData != null && (processData.Setted || processData.Finished)
                ? InstanceStage.Running
                : InstanceStage.Starting;   // windows still being (re)wired
        }

        /// <summary>
        /// The whole snapshot, including live actions and instances, goes into the signature, so
        /// any visible change triggers an event.
        /// </summary>
        private void EmitIfChanged(bool force = false)
        {
            var snapshot = Build();
            var signature = JsonConvert.SerializeObject(snapshot);
            // Forced emits also update the signature, so the next unforced poll compares against
            // what was just sent.
            if (force || signature != lastSignature)
            {
                lastSignature = signature;
                events.Emit(new SessionChanged { Snapshot = snapshot });
            }
        }
    }
}
