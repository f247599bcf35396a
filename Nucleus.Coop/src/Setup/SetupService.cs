/*
 * Turns setup requests from the bridge into edits on the open setup session and the shared static
 * game profile, and answers each one with a fresh snapshot. Open picks a game from the loaded
 * library and starts the session, and every later edit works on that game's profile until Close.
 * Edit methods share one pattern: check the session with EnsureEditable, resolve request ids to
 * PlayerInfo objects, apply the change, and finish with CommitCommand. Layout edits go through
 * BoundsFunctions, which return null on success or a reason string that Refuse turns into a
 * localized conflict. Identity and audio edits also write to PlayersIdentityCache and to
 * GameProfile's audio settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming;
using Nucleus.Gaming.Cache;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Controls.SetupScreen;
using Nucleus.Gaming.Generic.Step;
using System.Threading.Tasks;
using Nucleus.Gaming.Localization;
using Nucleus.Gaming.App.Settings;

namespace Nucleus.Coop.Services.Setup
{
    /// <summary>
    /// Keeps no state of its own beyond the injected session, so all effects land on the session,
    /// GameProfile and the identity cache.
    /// </summary>
    internal sealed class SetupService : ISetupService
    {
        /// <summary>
        /// Shared by every call; Open fills it, Close empties it, and each edit reads the current
        /// step and game from it.
        /// </summary>
        private readonly SetupSession session;
        public SetupService(SetupSession session) { this.session = session; }

        /// <summary>
        /// Refused while a session is running. The game is matched by GUID ignoring case, so an id
        /// of "abc" finds "ABC". Library entries whose Game is null are skipped.
        /// </summary>
        public SetupSnapshot Open(GameRequest request)
        {
            if (session.SessionActive) throw SetupSession.Conflict("sessionRunning", I18n.T("host.setup.errors.sessionRunning"));
            var user = GameManager.Instance?.User;
            if (user?.Games == null) throw new BridgeException(BridgeErrorKind.GameNotLoaded, I18n.T("host.setup.errors.libraryNotLoaded"));
            var info = user.Games.FirstOrDefault(g => string.Equals(g.GameGuid, request.GameId, StringComparison.OrdinalIgnoreCase) && g.Game != null);
            if (info == null) throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.errors.gameNotFound"), new { gameId = request.GameId });
            session.Open(info);
            return session.CommitCommand();
        }

        public void Close()
        {
            if (!session.IsOpen) return;                // no-op if nothing's open
            // The IsOpen check comes first, so Close with nothing open returns without raising the
            // running-session conflict.
            if (session.SessionActive) throw SetupSession.Conflict("sessionRunning", I18n.T("host.setup.errors.sessionRunning"));
            session.Close();
        }

        /// <summary>
        /// Reads the current state without touching the step or the profile; it calls Commit rather
        /// than the CommitCommand used after edits.
        /// </summary>
        public SetupSnapshot Get() => session.Commit();

        public SetupSnapshot Next()
        {
            session.EnsureEditable();
            // Refreshed before asking the flow rules, so the move is decided on current options;
            // it is refreshed again after the move for the new step.
            session.RefreshRequired();
            var next = SetupFlowRules.Next(session.FlowInput(), session.CurrentStep);
            // A null result from the flow rules means there is no step to move to from here.
            if (next == null) throw SetupSession.Conflict("cannotGoNext", I18n.T("host.setup.errors.cannotGoNext"));
            session.CurrentStep = next.Value;
            session.RefreshRequired();
            return session.CommitCommand();
        }

        public SetupSnapshot Back()
        {
            session.EnsureEditable();
            session.RefreshRequired();
            var prev = SetupFlowRules.Back(session.FlowInput(), session.CurrentStep);
            if (prev == null) throw SetupSession.Conflict("firstStep", I18n.T("host.setup.errors.firstStep"));
            // Stepping back clears the profile's Ready flag, so the profile is no longer marked
            // ready after any backward move.
            GameProfile.Ready = false;
            session.CurrentStep = prev.Value;
            return session.CommitCommand();
        }

        public SetupSnapshot SetLayout(SetLayoutRequest request)
        {
            session.EnsureEditable();
            // BoundsFunctions returns null when the change is applied and a reason string when it
            // refuses; Refuse raises the reason as a conflict. The requested layout is converted
            // to a screen type first.
            Refuse(BoundsFunctions.SetLayout(request.ScreenIndex, SnapshotMath.ToScreenType(request.Layout)));
            return session.CommitCommand();
        }

        public SetupSnapshot Join(DeviceRequest request)
        {
            session.EnsureEditable();
            // Device throws deviceNotFound before BoundsFunctions is reached when the id matches
            // no device.
            Refuse(BoundsFunctions.Join(Device(request.DeviceId)));
            return session.CommitCommand();
        }

        public SetupSnapshot AssignToSlot(AssignToSlotRequest request)
        {
            session.EnsureEditable();
            // Places the device in a numbered slot of the given screen; invalid screens, invalid
            // slots or taken slots come back as refusal reasons.
            Refuse(BoundsFunctions.AssignToSlot(Device(request.DeviceId), request.ScreenIndex, request.SlotIndex));
            return session.CommitCommand();
        }

        public SetupSnapshot AssignAt(AssignAtRequest request)
        {
            session.EnsureEditable();
            // Places the device by a point on the screen rather than by slot index.
            Refuse(BoundsFunctions.AssignAt(Device(request.DeviceId), request.ScreenIndex, request.X, request.Y));
            return session.CommitCommand();
        }

        public SetupSnapshot Unassign(DeviceRequest request)
        {
            session.EnsureEditable();
            // A device that is not placed comes back from BoundsFunctions as a refusal reason
            // rather than passing silently.
            Refuse(BoundsFunctions.Unassign(Device(request.DeviceId)));
            return session.CommitCommand();
        }

        public SetupSnapshot AddGuest(AddGuestRequest request)
        {
            session.EnsureEditable();
            // The player comes from PlayerId and the device to add as its guest comes from
            // DeviceId; each lookup raises its own not-found error.
            Refuse(BoundsFunctions.AddGuest(Player(request.PlayerId), Device(request.DeviceId)));
            return session.CommitCommand();
        }

        public SetupSnapshot RemoveGuest(DeviceRequest request)
        {
            session.EnsureEditable();
            // Only the device id is needed; BoundsFunctions works out which player it is a guest
            // of.
            Refuse(BoundsFunctions.RemoveGuest(Device(request.DeviceId)));
            return session.CommitCommand();
        }

        public SetupSnapshot ToggleExpand(PlayerRequest request)
        {
            session.EnsureEditable();
            // Expands or shrinks the player's area; a refusal such as cannotExpand comes back as a
            // conflict.
            Refuse(BoundsFunctions.ToggleExpand(Player(request.PlayerId)));
            return session.CommitCommand();
        }

        public SetupSnapshot Resize(ResizePlayerRequest request)
        {
            session.EnsureEditable();
            // Any Edge value other than N, E or S maps to W.
            var edge = request.Edge switch { Edge.N => BoundsFunctions.ResizeEdge.N, Edge.E => BoundsFunctions.ResizeEdge.E, Edge.S => BoundsFunctions.ResizeEdge.S, _ => BoundsFunctions.ResizeEdge.W };
            // Zero is rejected before clamping, so a zero request never reaches BoundsFunctions.
            if (request.Steps == 0) throw new BridgeException(BridgeErrorKind.InvalidParams, "Steps can't be 0.");
            // Steps are clamped to the range -100 to 100: 250 becomes 100, -7 stays -7.
            Refuse(BoundsFunctions.Resize(Player(request.PlayerId), edge, Math.Max(-100, Math.Min(100, request.Steps))));
            return session.CommitCommand();
        }

        public SetupSnapshot AutoFill()
        {
            session.EnsureEditable();
            // Takes no arguments; a refusal such as full or nothingToPlace comes back as a
            // conflict.
            Refuse(BoundsFunctions.AutoFill());
            return session.CommitCommand();
        }

        public SetupSnapshot ClearAll()
        {
            session.EnsureEditable();
            // Resets through the session instead of BoundsFunctions, so this edit has no refusal
            // path.
            session.ResetSetup();
            return session.CommitCommand();
        }

        public SetupSnapshot SetOptionChoice(SetOptionChoiceRequest request)
        {
            session.EnsureEditable();
            // Unknown and hidden keys both fail here as optionNotFound.
            var option = VisibleOption(request.Key);
            if (OptionsCodec.KindOf(option) != OptionKind.Choice) throw SetupSession.Conflict("notAChoice", I18n.T("host.setup.errors.notAChoice"));
            var choices = OptionsCodec.Choices(option);
            // The index must fall inside the choice list: with 3 choices, index 3 or -1 is
            // rejected as invalid parameters.
            if (request.Index < 0 || request.Index >= choices.Count) throw new BridgeException(BridgeErrorKind.InvalidParams, I18n.T("host.setup.errors.noValue"), new { option = option.Key, index = request.Index });
            // The chosen value itself is stored in the profile options, not its index.
            GameProfile.Instance.Options[option.Key] = choices[request.Index];
            // Options can change which steps are required, so required state is refreshed before
            // the snapshot.
            session.RefreshRequired();
            return session.CommitCommand();
        }

        public SetupSnapshot SetOptionText(SetOptionTextRequest request)
        {
            session.EnsureEditable();
            var option = VisibleOption(request.Key);
            if (OptionsCodec.KindOf(option) != OptionKind.Text) throw SetupSession.Conflict("notAText", I18n.T("host.setup.errors.notAText"));
            // A null text is stored as an empty string, so the option always ends up holding a
            // string.
            GameProfile.Instance.Options[option.Key] = request.Text ?? "";
            session.RefreshRequired();
            return session.CommitCommand();
        }

        public SetupSnapshot SelectStepItem(SelectStepItemRequest request)
        {
            session.EnsureEditable();
            var steps = GameProfile.Game.CustomSteps;
            // The step index must be in range and the step's option must have a list; otherwise
            // the step counts as not found.
            if (request.StepIndex < 0 || request.StepIndex >= steps.Count || steps[request.StepIndex].Option?.List == null)
                throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.setup.errors.customStepNotFound"), new { stepIndex = request.StepIndex });
            var step = steps[request.StepIndex];
            var option = step.Option;
            // The item must be a string-keyed dictionary; the pattern both checks this and binds
            // it to item.
            if (request.ItemIndex < 0 || request.ItemIndex >= option.List.Count || !(option.List[request.ItemIndex] is IDictionary<string, object> item))
                throw new BridgeException(BridgeErrorKind.InvalidParams, I18n.T("host.setup.errors.noItem"), new { itemIndex = request.ItemIndex });
            // The whole item dictionary becomes the option value under the step option's key.
            GameProfile.Instance.Options[option.Key] = item;
            // Drops the auto-selected mark for this key once the item has been picked through this
            // request.
            session.ClearAutoSelected(option.Key);
            session.RefreshRequired();
            var cur = session.CurrentStep;
            // Only moves on when the current step is the very custom step that was edited; picking
            // from another step leaves the step where it is.
            if (cur.Kind == SetupStepKind.Custom && cur.CustomIndex == request.StepIndex)
            {
                var advanced = SetupFlowRules.Next(session.FlowInput(), cur);    // picking an item on its own step moves on
                // If the flow rules give no next step, the current step stays as it is.
                if (advanced != null) session.CurrentStep = advanced.Value;
            }
            return session.CommitCommand();
        }

        public SetupSnapshot SetPlayerIdentity(SetPlayerIdentityRequest request)
        {
            session.EnsureEditable();
            var player = Player(request.PlayerId);
            // The identity slot is the player's position among the primary players; it must be
            // below the global player limit.
            var index = SetupSnapshotBuilder.PlayerPrimaries().IndexOf(player);
            if (index < 0 || index >= Globals.NucleusMaxPlayers) throw SetupSession.Conflict("noIdentitySlot", I18n.T("host.setup.errors.noIdentitySlot"));

            var nickname = request.Nickname?.Trim();                                 // omitted leaves it
            var steamId = request.SteamId?.Trim();                                   // omitted leaves it
            // Trimming runs first, so a nickname of only spaces is rejected here as empty.
            if (nickname != null && nickname.Length == 0)
                throw SetupSession.Conflict("invalidNickname", I18n.T("host.setup.errors.emptyNickname"));
            if (steamId != null)
            {
                var game = GameProfile.Game;
                // When the handler supplies its own Steam IDs and covers this slot, that slot's
                // Steam ID can't be changed.
                if (game.UseHandlerSteamIds && game.PlayerSteamIDs != null && index < game.PlayerSteamIDs.Length)
                    throw SetupSession.Conflict("steamIdLocked", I18n.T("host.setup.errors.steamIdLocked"));
                // An empty string or "-1" means clearing the Steam ID and skips the format and
                // duplicate checks.
                var isClear = steamId.Length == 0 || steamId == "-1";
                // Any other value must be exactly 17 decimal digits.
                if (!isClear && (steamId.Length != 17 || !Regex.IsMatch(steamId, @"^[0-9]+$")))
                    throw SetupSession.Conflict("invalidSteamId", I18n.T("host.setup.errors.steamIdFormat"));
                // Other slots are checked for the same ID while this slot's own entry is skipped,
                // so setting a slot to the ID it already holds passes.
                if (!isClear && steamId.Length == 17 && PlayersIdentityCache.PlayersSteamId.Where((sid, i) => i != index).Contains(steamId))
                    throw SetupSession.Conflict("steamIdInUse", I18n.T("host.setup.errors.steamIdInUse"));
            }

            // Creating a folder that already exists does nothing, so this is done on every call.
            Directory.CreateDirectory(Globals.GameProfilesFolder);
            if (nickname != null)
            {
                PlayersIdentityCache.SetNicknameAt(index, nickname);
                PlayersIdentityCache.BackupNicknames();
            }
            if (steamId != null)
            {
                // An empty string is stored as null, while "-1" is stored as given.
                PlayersIdentityCache.SetSteamIdAt(index, steamId.Length == 0 ? null : steamId);
                PlayersIdentityCache.BackupSteamIds();
            }
            if (index < GameProfile.ProfilePlayersList.Count)                        // mirror onto the in-memory player
            {
                var p = GameProfile.ProfilePlayersList[index];
                if (nickname != null) p.Nickname = nickname;
                // The SteamID is read back from the cache; if that value does not parse as a
                // number, for example null after an empty string, the player's previous SteamID
                // stays.
                if (steamId != null) p.SteamID = long.TryParse(PlayersIdentityCache.GetSteamIdAt(index), out var n) ? n : p.SteamID;
            }
            // The resolved player object is updated as well as the profile player list.
            if (nickname != null) player.Nickname = nickname;
            if (steamId != null) player.SteamID = long.TryParse(PlayersIdentityCache.GetSteamIdAt(index), out var id) ? id : player.SteamID;
            return session.CommitCommand();
        }

        public SetupSnapshot SetPlayerAudio(SetPlayerAudioRequest request)
        {
            session.EnsureEditable();
            var player = Player(request.PlayerId);
            var index = SetupSnapshotBuilder.PlayerPrimaries().IndexOf(player);
            // Audio is assigned per player slot, and only the first 8 primary players have one.
            if (index < 0 || index >= 8)
                throw SetupSession.Conflict("noAudioSlot", I18n.T("host.setup.errors.noAudioSlot", new { max = 8 }));

            // A missing or empty id selects the default output.
            var audioDevice = string.IsNullOrEmpty(request.AudioDeviceId) ? AudioOutputs.Default : request.AudioDeviceId;
            // An unknown output triggers one refresh of the output list and a second lookup, so a
            // newly connected output can be found without calling RefreshDevices first.
            if (!session.Audio.IsKnown(audioDevice)) { session.Audio.Refresh(); if (!session.Audio.IsKnown(audioDevice)) throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.setup.errors.audioOutputNotFound"), new { audioDevice }); }

            GameProfile.AudioCustomSettings = true;
            GameProfile.AudioDefaultSettings = false;
            // Instance keys are 1-based: the player at index 0 writes AudioInstance1. The two
            // flags before it switch the profile from default to custom audio.
            GameProfile.AudioInstances["AudioInstance" + (index + 1)] = audioDevice;
            return session.CommitCommand();
        }

        public async Task<SetupSnapshot> RunCheckAction(CheckActionRequest request)
        {
            session.EnsureEditable();
            // Checks are computed afresh on each call, so the id must match a check that applies
            // to the session right now.
            var check = SetupChecks.Compute(session).FirstOrDefault(c => c.Id == request.CheckId);
            if (check == null) throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.setup.errors.checkNotFound"), new { checkId = request.CheckId });
            // A check without an action label has nothing to run.
            if (check.ActionLabel == null) throw SetupSession.Conflict("noAction", I18n.T("host.setup.errors.noFix"));
            switch (check.Id)
            {
                // A missing game can't be fixed from here; the caller must use a game picker
                // instead.
                case SetupChecks.GameFound: throw SetupSession.Conflict("needsPicker", I18n.T("host.setup.errors.needsPicker"));
                // A false result from the restart request is reported as a cancellation.
                case SetupChecks.Admin: if (!SetupChecks.RestartAsAdministrator()) throw SetupSession.Conflict("cancelled", I18n.T("host.setup.errors.adminCancelled")); break;
                case SetupChecks.HandlerUpToDate: return await UpdateHandler();
                case SetupChecks.InputLock:
                    // Sets the setting and announces the changed key, so listeners to session
                    // events can pick up the change.
                    App_Misc.IgnoreInputLockReminder = true;
                    session.Events.Emit(new SettingsChanged { Keys = { "misc.ignoreInputLockReminder" } });
                    return session.CommitCommand();
                // Checks that have an action label but no case here are refused in the same way as
                // checks without one.
                default: throw SetupSession.Conflict("noAction", I18n.T("host.setup.errors.noFix"));
            }
            return session.CommitCommand();
        }

        private async Task<SetupSnapshot> UpdateHandler()
        {
            // Updates can be run only when a handler updater was given to the session.
            if (session.HandlerUpdater == null) throw SetupSession.Conflict("noAction", I18n.T("host.setup.errors.updatesUnavailable"));
            // Captured before the await, so the game still open afterwards can be compared with
            // the one that was updated.
            var gameId = session.Game.GameGuid;
            // A false result from Add means this check is already marked busy, so a second update
            // started at the same time is refused.
            if (!session.BusyChecks.Add(SetupChecks.HandlerUpToDate)) throw SetupSession.Conflict("busy", I18n.T("host.setup.errors.updateBusy"));
            session.RequestRefresh();                                   // let the menu show the in-progress row while the download runs
            // The busy mark is removed even when the update throws; the exception still leaves
            // this method.
            try { await session.HandlerUpdater.UpdateAsync(gameId, CancellationToken.None); }
            finally { session.BusyChecks.Remove(SetupChecks.HandlerUpToDate); }
            // The state is rebuilt only if the same game is still open and no session started
            // during the download; otherwise just a snapshot is returned.
            if (session.IsOpen && !session.SessionActive && session.Game?.GameGuid == gameId)
            {
                var info = session.Game;
                if (GameManager.Instance.Games.TryGetValue(info.GameGuid, out var fresh) && fresh != null) info.InitializeDefault(fresh, info.ExePath);    // re-read the handler's game info after replacing the files
                session.Open(info);                                     // rebuild the setup state against the (possibly new) handler
            }
            return session.CommitCommand();
        }

        public SetupSnapshot SetUseApiIndex(SetEnabledRequest request)
        {
            session.EnsureEditable();
            var game = GameProfile.Game;
            game.MetaInfo.UseApiIndex = request.Enabled;
            if (request.Enabled) game.MetaInfo.ProfileAssignGamepadByButonPress = false;     // mutually exclusive
            // Both values are read before the flag changes, so the same profile can be reloaded
            // below.
            var profileLoaded = GameProfile.Loaded;
            var profileId = GameProfile.CurrentProfileId;
            // The XInput index mode is on only when the option is enabled and the game uses
            // neither device reordering nor a single device file.
            GameProfile.UseXinputIndex = request.Enabled && !game.UseDevReorder && !game.CreateSingleDeviceFile;
            // A profile that was loaded is reloaded under the new setting, and the session is told
            // the profile was reset.
            if (profileLoaded) { GameProfile.Instance.LoadGameProfile(profileId); session.AfterProfileReset(null); }
            session.CurrentStep = StepId.Players;       // never leave a stale step pointing at a step that just disappeared
            return session.CommitCommand();
        }

        public SetupSnapshot SetSaveProfileOnLaunch(SetEnabledRequest request)
        {
            session.EnsureEditable();
            // Only the flag is set, with no reload or refresh.
            GameProfile.Game.MetaInfo.SaveProfile = request.Enabled;
            return session.CommitCommand();
        }

        public SetupSnapshot RefreshDevices()
        {
            session.EnsureEditable();
            var game = GameProfile.Game;
            // Device-lost reports are held back for three seconds while devices are enumerated
            // again below.
            session.SuppressDeviceLost(TimeSpan.FromSeconds(3));
            // The DirectInput refresh runs when any listed hook is on; with no current
            // synchronization context, a new default one is passed.
            if (game.Hook.DInputEnabled || game.Hook.XInputReroute || game.ProtoInput.DinputDeviceHook || game.Hook.XInputEnabled || game.Hook.SDL2Enabled || game.Hook.SDL3Enabled)
                DevicesFunctions.RefreshDInput(SynchronizationContext.Current ?? new SynchronizationContext());
            if (game.Hook.SDL2Enabled || game.Hook.SDL3Enabled) DevicesFunctions.RequestSdlRefresh();
            if (game.SupportsMultipleKeyboardsAndMice)
            {
                // unassign placed keyboards and mice before rebuilding them
                foreach (var device in GameProfile.Instance.DevicesList.Where(d => (d.IsRawKeyboard || d.IsRawMouse) && d.ScreenIndex != -1).ToList())
                    BoundsFunctions.Unassign(device);
                // Keyboards and mice were unassigned just above, so the rebuilt list starts with
                // none of them placed.
                GameProfile.Instance.RefreshKeyboardAndMouse();
            }
            DevicesFunctions.UpdateDevices();
            // Audio outputs are refreshed as well, so one refresh call covers both input devices
            // and outputs.
            session.Audio.Refresh();
            return session.CommitCommand();
        }

        public void Rumble(DeviceRequest request)
        {
            // Checks EnsureOpen rather than the EnsureEditable used by the edit methods.
            session.EnsureOpen();
            var device = Device(request.DeviceId);
            switch (device.InputType)
            {
                case InputType.XInput when device.XInputJoystick != null && !device.IsFake:
                {
                    var xj = device.XInputJoystick;
                    // Both motors run at full speed.
                    xj.SetVibration(new SharpDX.XInput.Vibration { LeftMotorSpeed = ushort.MaxValue, RightMotorSpeed = ushort.MaxValue });
                    Timer stop = null;
                    // A one-shot timer stops the motors after 300 ms and disposes itself; errors
                    // while stopping are ignored. stop is assigned before the callback can read
                    // it, and the null check covers the case where it is not.
                    stop = new Timer(_ => { try { xj.SetVibration(default); } catch { } stop?.Dispose(); }, null, 300, Timeout.Infinite);
                    return;
                }
                case InputType.SDL2 when !device.IsFake:
                    // The 300 ms duration is passed to the SDL manager directly, so no timer is
                    // needed here.
                    Gamepads.SDLManager.Rumble(device.SDL2Joystick, ushort.MaxValue, ushort.MaxValue, 300);
                    return;
                case InputType.SDL3 when !device.IsFake:
                    Gamepads.SDLManager.Rumble(device.SDL2Joystick, ushort.MaxValue, ushort.MaxValue, 300);
                    return;
                // Fake devices and every other input type fall through to this refusal.
                default:
                    throw SetupSession.Conflict("rumbleNotSupported", I18n.T("host.setup.errors.cannotVibrate"));
            }
        }

        // ---- lookups & error mapping ---------------------------------------------------------

        private static PlayerInfo Device(string id) => SetupSnapshotBuilder.FindDevice(id) ?? throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.setup.errors.deviceNotFound"), new { deviceId = id });
        /// <summary>
        /// Resolves the device first and then the player it belongs to; if either is missing, the
        /// error is playerNotFound.
        /// </summary>
        private static PlayerInfo Player(string id) => SetupSnapshotBuilder.FindDevice(id) is { } d && SetupSnapshotBuilder.PlayerOf(d) is { } p ? p : throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.setup.errors.playerNotFound"), new { playerId = id });

        // the option the setup screen would show right now: an unknown key, or a hidden one, is as good as absent
        private static GameOption VisibleOption(string key) => GameProfile.Game.Options.FirstOrDefault(o => o.Key == key && !o.Hidden) ?? throw new BridgeException(BridgeErrorKind.GameNotFound, I18n.T("host.setup.errors.optionNotFound"), new { key });

        /// <summary>
        /// Known reasons map to localized texts; an unknown reason is returned unchanged as its own
        /// message.
        /// </summary>
        private static string RefusalMessage(string reason) => reason switch
        {
            "noSetup" => I18n.T("host.setup.errors.noSetup"),
            "invalidScreen" => I18n.T("host.setup.refusals.invalidScreen"),
            "invalidSlot" => I18n.T("host.setup.refusals.invalidSlot"),
            "manualLayout" => I18n.T("host.setup.refusals.manualLayout"),
            "profileLocked" => I18n.T("host.setup.refusals.profileLocked"),
            "deviceNotRevealed" => I18n.T("host.setup.refusals.deviceNotRevealed"),
            "slotOccupied" => I18n.T("host.setup.refusals.slotOccupied"),
            "notAssigned" => I18n.T("host.setup.refusals.notAssigned"),
            "notAGamepad" => I18n.T("host.setup.refusals.notAGamepad"),
            "guestsNotSupported" => I18n.T("host.setup.refusals.guestsNotSupported"),
            "guestLimitReached" => I18n.T("host.setup.refusals.guestLimitReached"),
            "alreadyGuest" => I18n.T("host.setup.refusals.alreadyGuest"),
            "notAGuest" => I18n.T("host.setup.refusals.notAGuest"),
            "cannotExpand" => I18n.T("host.setup.refusals.cannotExpand"),
            "cannotResize" => I18n.T("host.setup.refusals.cannotResize"),
            "noFreeSlot" => I18n.T("host.setup.refusals.noFreeSlot"),
            "nothingToPlace" => I18n.T("host.setup.refusals.nothingToPlace"),
            "full" => I18n.T("host.setup.refusals.full"),
            _ => reason,
        };
        /// <summary>
        /// A null reason means BoundsFunctions applied the change, so nothing is raised.
        /// </summary>
        private static void Refuse(string reason)
        {
            if (reason != null) throw SetupSession.Conflict(reason, RefusalMessage(reason));
        }
    }
}
