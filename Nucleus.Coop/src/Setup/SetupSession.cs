using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Handlers;
using Nucleus.Coop.Services.Library;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Controls.SetupScreen;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Forms;
using Nucleus.Gaming.Generic.Step;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Setup
{
    /// <summary>
    /// The setup of the open game: which game, the wizard step, the custom steps and their
    /// auto-selected items, the checks running now, around the engine's GameProfile. Used on the
    /// window's thread; every command ends in a snapshot that also goes out as setup.changed.
    /// Structural edits are refused while a session runs.
    /// </summary>
    internal sealed class SetupSession : IDisposable
    {
        // One setup per program, so the flag is static: services that hold no SetupSession read the
        // same fact through SessionRunning.
        private static volatile bool sessionActive;

        private readonly SynchronizationContext ui;
        private bool[] required = new bool[0];
        private string lastSignature;
        private int refreshQueued;
        // Set when a profile is loaded: the flow moves on once its players are all in, and plays by
        // itself if the profile says so.
        private bool profileMatchPending;
        private bool autoPlayPending;
        private DateTime deviceLostMutedUntil = DateTime.MinValue;
        private CancellationTokenSource updateCheck;
        private readonly Timer devicePoll;

        public SetupSession(IBridgeEvents events, SynchronizationContext ui, IHandlerUpdater handlerUpdater, AudioOutputs audio)
        {
            Events = events;
            this.ui = ui;
            HandlerUpdater = handlerUpdater;
            Audio = audio ?? new AudioOutputs();
            LibraryHooks.SetupInvalidated += OnSetupInvalidated;
            LibraryHooks.HandlersReplaced += OnHandlersReplaced;
            LibraryHooks.GameProfilesSettingChanged += OnGameProfilesSettingChanged;
            devicePoll = new Timer(_ => Post(PollDevices), null, 500, Timeout.Infinite);
        }

        public IBridgeEvents Events { get; }

        /// <summary>Null when handler updates are not available.</summary>
        public IHandlerUpdater HandlerUpdater { get; }

        public AudioOutputs Audio { get; }

        /// <summary>The library entry whose setup is open; null when none is.</summary>
        public UserGameInfo Game { get; private set; }

        public bool IsOpen => Game != null;

        /// <summary>Written by the session service while a game session runs.</summary>
        public bool SessionActive
        {
            get => sessionActive;
            set => sessionActive = value;
        }

        /// <summary>Whether a game session runs, for the services that hold no SetupSession.</summary>
        public static bool SessionRunning => sessionActive;

        /// <summary>The ids of the checks whose action runs now.</summary>
        public HashSet<string> BusyChecks { get; } = new HashSet<string>();

        /// <summary>The option keys of the custom steps whose item came from the loaded profile.</summary>
        public HashSet<string> AutoSelectedSteps { get; } = new HashSet<string>();

        public StepId CurrentStep { get; set; } = StepId.Players;

        /// <summary>Raised when a setup is opened or closed.</summary>
        public event Action OpenChanged;

        /// <summary>Called on the window's thread when a loaded profile that plays by itself is ready.</summary>
        public Action AutoPlayRequested { get; set; }

        public static BridgeException Conflict(string reason, string message) =>
            new BridgeException(BridgeErrorKind.Conflict, message, new { reason });

        /// <summary>
        /// Whether the players can be launched: at least one player, none waiting for guests, and,
        /// with a profile loaded, every player the profile expects.
        /// </summary>
        public static bool PlayersValid()
        {
            var assigned = GameProfile.AssignedDevices;
            if (GameProfile.Game == null || assigned == null || assigned.Count == 0) return false;
            if (assigned.Any(p => p.WaitGuests)) return false;
            return !GameProfile.Loaded || GameProfile.TotalAssignedPlayers >= GameProfile.TotalProfilePlayers;
        }

        // ---- open and close ------------------------------------------------------------------

        public void Open(UserGameInfo game)
        {
            Load(game);
            OpenChanged?.Invoke();
            CheckForUpdate(game.GameGuid);
        }

        public void Close()
        {
            updateCheck?.Cancel();
            Game = null;
            BindEngine(null);
            AutoSelectedSteps.Clear();
            required = new bool[0];
            lastSignature = null;
            profileMatchPending = autoPlayPending = false;
            OpenChanged?.Invoke();
        }

        /// <summary>A fresh setup of the game: no players, no profile, the handler's default options.</summary>
        private void Load(UserGameInfo game)
        {
            Game = game;
            BindEngine(game);
            DevicesFunctions.UpdateDevices();
            Audio.Refresh();
            AutoSelectedSteps.Clear();
            profileMatchPending = autoPlayPending = false;
            lastSignature = null;
            CurrentStep = StepId.Players;
            RefreshRequired();
        }

        // The engine's setup state, bound to the game (null to none) with nothing assigned.
        private static void BindEngine(UserGameInfo game)
        {
            GameProfile.Instance = new GameProfile();
            GameProfile.Instance.Reset();
            GameProfile.GameInfo = game;
            GameProfile.Game = game?.Game;
            // As setup.setUseApiIndex sets it.
            GameProfile.UseXinputIndex = game?.Game != null && game.Game.MetaInfo.UseApiIndex && !game.Game.UseDevReorder && !game.Game.CreateSingleDeviceFile;
            GameProfile.AssignedDevices.Clear();
            GameProfile.DevicesToMerge.Clear();
            GameProfile.TotalAssignedPlayers = 0;
            GameProfile.Ready = false;
        }

        /// <summary>Asks the hub about the open game's handler; the checks show the answer.</summary>
        private async void CheckForUpdate(string gameId)
        {
            if (HandlerUpdater == null) return;
            updateCheck?.Cancel();
            var cancel = updateCheck = new CancellationTokenSource();
            try
            {
                var answer = await HandlerUpdater.CheckAsync(gameId, cancel.Token);
                if (answer != null && !cancel.IsCancellationRequested && Game?.GameGuid == gameId) RequestRefresh();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("setup: handler update check failed", ex);
            }
        }

        public void EnsureOpen()
        {
            if (!IsOpen) throw Conflict("noSetup", I18n.T("host.setup.errors.noSetup"));
        }

        /// <summary>Open, and no session running.</summary>
        public void EnsureEditable()
        {
            EnsureOpen();
            if (SessionActive) throw Conflict("sessionRunning", I18n.T("host.setup.errors.sessionRunning"));
        }

        // ---- flow ----------------------------------------------------------------------------

        public FlowInput FlowInput()
        {
            var game = GameProfile.Game;
            var values = GameProfile.Instance?.Options;
            var steps = new List<CustomStepState>();
            for (int i = 0; game?.CustomSteps != null && i < game.CustomSteps.Count; i++)
            {
                var option = game.CustomSteps[i].Option;
                object stored = null;
                bool selected = option != null && values != null && values.TryGetValue(option.Key, out stored) && OptionsCodec.ResolveStepItem(option, stored) != null;
                steps.Add(new CustomStepState(game.CustomSteps[i].Title, IsStepRequired(i), selected));
            }

            return new FlowInput
            {
                PlayersValid = PlayersValid(),
                HasVisibleOptions = game?.Options?.Any(o => !o.Hidden) == true,
                ProfileOptionsOutdated = GameProfile.Loaded && GameProfile.OptionsOutdated,
                CustomSteps = steps,
            };
        }

        /// <summary>The flow at the current step. A check in error stands between the setup and play.</summary>
        public SetupFlow ComputeFlow(List<SetupCheck> checks)
        {
            var flow = SetupFlowRules.Compute(FlowInput(), CurrentStep);
            if (checks != null && checks.Any(c => c.State == CheckState.Error)) flow.CanPlay = false;
            return flow;
        }

        public bool IsStepRequired(int customStepIndex) =>
            customStepIndex >= 0 && customStepIndex < required.Length && required[customStepIndex];

        /// <summary>
        /// Normalises the stored option values against the handler's options, and works out which
        /// custom steps are required: those that offer an item to pick.
        /// </summary>
        public void RefreshRequired()
        {
            var game = GameProfile.Game;
            var values = GameProfile.Instance?.Options;
            if (game == null || values == null)
            {
                required = new bool[0];
                return;
            }

            // An item that no longer resolves is no longer auto-selected.
            AutoSelectedSteps.IntersectWith(OptionsCodec.Merge(AllOptions(game), values));
            var steps = game.CustomSteps ?? new List<CustomStep>();
            required = steps.Select(s => s.Option?.List != null && s.Option.List.OfType<IDictionary<string, object>>().Any()).ToArray();
        }

        public void ClearAutoSelected(string optionKey) => AutoSelectedSteps.Remove(optionKey);

        // The handler's options and its custom steps' options, each once.
        private static List<GameOption> AllOptions(GenericGameInfo game)
        {
            var options = new List<GameOption>(game.Options ?? new List<GameOption>());
            foreach (var step in game.CustomSteps ?? new List<CustomStep>())
                if (step.Option != null && !options.Any(o => o.Key == step.Option.Key)) options.Add(step.Option);
            return options;
        }

        // ---- profiles ------------------------------------------------------------------------

        /// <summary>
        /// Follows a profile load, unload or change in GameProfile: takes the option values the
        /// profile brought. The setup lands on <paramref name="step"/>, by
        /// default on Players and, with a profile loaded, on the flow's first open step once the
        /// profile's players are all in.
        /// </summary>
        public void AfterProfileReset(StepId? step)
        {
            AutoSelectedSteps.Clear();
            var game = GameProfile.Game;
            var values = GameProfile.Instance.Options;
            if (GameProfile.Loaded && game != null && values != null)
                AutoSelectedSteps.UnionWith(OptionsCodec.Merge(AllOptions(game), values));
            RefreshRequired();
            CurrentStep = step ?? StepId.Players;
            profileMatchPending = GameProfile.Loaded && step == null;
            autoPlayPending = GameProfile.Loaded && GameProfile.AutoPlay;
        }

        /// <summary>Tells the page the saved profiles changed.</summary>
        public void ProfilesChanged() => Events.Emit(new ProfilesChanged { GameId = Game?.GameGuid ?? "" });

        /// <summary>
        /// Runs <paramref name="action"/> and collects the error prompts the engine raises meanwhile
        /// instead of showing them.
        /// </summary>
        public T CaptureErrors<T>(Func<T> action, out List<string> errors)
        {
            errors = new List<string>();
            var previous = UserPrompts.Handler;
            UserPrompts.Handler = new CapturedPrompts(errors, previous);
            try
            {
                return action();
            }
            finally
            {
                UserPrompts.Handler = previous;
            }
        }

        // Keeps error notices as text; every other prompt goes on to the handler it replaces.
        private sealed class CapturedPrompts : IUserPromptHandler
        {
            private readonly List<string> errors;
            private readonly IUserPromptHandler next;

            public CapturedPrompts(List<string> errors, IUserPromptHandler next)
            {
                this.errors = errors;
                this.next = next;
            }

            public PromptResult Ask(PromptRequest request)
            {
                if (request.Kind != PromptKind.Notice || request.Icon != PromptIcon.Error)
                    return next?.Ask(request) ?? new PromptResult { Accepted = true };
                errors.Add(string.IsNullOrWhiteSpace(request.Message) ? request.Title ?? "" : request.Message);
                return new PromptResult { Accepted = true };
            }
        }

        // ---- edits ---------------------------------------------------------------------------

        /// <summary>Removes every player; a loaded profile goes with them.</summary>
        public void ResetSetup()
        {
            if (GameProfile.Loaded) GameProfile.Instance.Reset();
            var placed = GameProfile.AssignedDevices.Concat(GameProfile.DevicesToMerge)
                .Concat(GameProfile.Instance.DevicesList.Where(d => d.ScreenIndex != -1));
            foreach (var device in placed.Distinct().ToList())
                BoundsFunctions.Unassign(device);
            GameProfile.Ready = false;
            AfterProfileReset(null);
        }

        /// <summary>After a session: a fresh setup of the same game.</summary>
        public void ResetAfterSession()
        {
            if (!IsOpen) return;
            Load(Game);
            CommitCommand();
        }

        /// <summary>Holds back device-lost handling while the devices are enumerated again.</summary>
        public void SuppressDeviceLost(TimeSpan duration)
        {
            deviceLostMutedUntil = DateTime.UtcNow + duration;
        }

        // Pads plugged in, pressed or pulled out while the setup is open reach the page; held back
        // by SuppressDeviceLost while the devices are enumerated again.
        private void PollDevices() => Guarded("device poll", () =>
        {
            devicePoll.Change(500, Timeout.Infinite);
            if (!IsOpen || SessionActive || DateTime.UtcNow < deviceLostMutedUntil) return;
            DevicesFunctions.UpdateDevices();
            Commit();
        });

        // ---- snapshots -----------------------------------------------------------------------

        /// <summary>The setup as it stands; setup.changed goes out only if it changed since the last one sent.</summary>
        public SetupSnapshot Commit() => Emit(force: false);

        /// <summary>The setup after a command; setup.changed always goes out.</summary>
        public SetupSnapshot CommitCommand() => Emit(force: true);

        private SetupSnapshot Emit(bool force)
        {
            EnsureOpen();
            // A loaded profile whose players are all in moves the flow on to its first open step.
            if (profileMatchPending && GameProfile.Loaded && PlayersValid() && !SessionActive)
            {
                profileMatchPending = false;
                RefreshRequired();
                CurrentStep = SetupFlowRules.AfterProfileMatched(FlowInput());
            }

            var snapshot = SetupSnapshotBuilder.Build(this);
            var signature = JsonConvert.SerializeObject(snapshot);
            if (force || signature != lastSignature)
            {
                lastSignature = signature;
                Events.Emit(new SetupChanged { Snapshot = snapshot });
            }

            if (autoPlayPending && snapshot.Flow.CanPlay && !SessionActive)
            {
                autoPlayPending = false;
                Post(() => { if (IsOpen && !SessionActive) AutoPlayRequested?.Invoke(); });
            }

            return snapshot;
        }

        /// <summary>Rebuilds the snapshot soon, on the window's thread; callable from any thread.</summary>
        public void RequestRefresh()
        {
            if (Interlocked.Exchange(ref refreshQueued, 1) == 1) return;
            Post(() =>
            {
                Interlocked.Exchange(ref refreshQueued, 0);
                Guarded("refresh", () => { if (IsOpen) Commit(); });
            });
        }

        /// <summary>Runs <paramref name="action"/> on the window's thread.</summary>
        public void Post(Action action) => ui.Post(_ => action(), null);

        private static void Guarded(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { ServiceLog.Warn("setup: " + what + " failed", ex); }
        }

        // ---- library hooks (any thread) ------------------------------------------------------

        // The game's setup rows changed: a loaded profile is read again under them.
        private void OnSetupInvalidated(string gameId) => Post(() => Guarded("setup refresh", () =>
        {
            if (!IsOpen || SessionActive || !string.Equals(Game.GameGuid, gameId, StringComparison.OrdinalIgnoreCase)) return;
            ReloadProfile();
            ProfilesChanged();
            CommitCommand();
        }));

        // The game's handler was replaced (no ids: every handler): the setup follows the new one,
        // or closes when the game has none any more.
        private void OnHandlersReplaced(IReadOnlyList<string> gameIds) => Post(() => Guarded("handler reload", () =>
        {
            if (!IsOpen || SessionActive) return;
            if (gameIds != null && gameIds.Count > 0 && !gameIds.Contains(Game.GameGuid, StringComparer.OrdinalIgnoreCase)) return;
            var info = Game;
            var games = GameManager.Instance?.Games;
            if (games == null || !games.TryGetValue(info.GameGuid, out var fresh) || fresh == null)
            {
                Close();
                return;
            }
            if (!ReferenceEquals(info.Game, fresh)) info.InitializeDefault(fresh, info.ExePath);
            Load(info);
            CommitCommand();
        }));

        // Profiles were turned off or on: a loaded profile is dropped when they go off.
        private void OnGameProfilesSettingChanged(bool disabled) => Post(() => Guarded("profiles setting", () =>
        {
            if (!IsOpen) return;
            if (disabled && !SessionActive)
            {
                ReloadProfile();
                CommitCommand();
            }
            ProfilesChanged();
        }));

        // The loaded profile, read again, or dropped when profiles are off for the game.
        private void ReloadProfile()
        {
            if (!GameProfile.Loaded) return;
            if (App_Misc.DisableGameProfiles || GameProfile.Game?.MetaInfo.DisableProfiles == true) GameProfile.Instance.Reset();
            else GameProfile.Instance.LoadGameProfile(GameProfile.CurrentProfileId);
            AfterProfileReset(null);
        }

        public void Dispose()
        {
            LibraryHooks.SetupInvalidated -= OnSetupInvalidated;
            LibraryHooks.HandlersReplaced -= OnHandlersReplaced;
            LibraryHooks.GameProfilesSettingChanged -= OnGameProfilesSettingChanged;
            updateCheck?.Cancel();
            devicePoll.Dispose();
        }
    }
}
