/*
 * Builds the SetupSnapshot the setup wizard renders, reading the GameProfile singletons, the
 * SetupSession and the BoundsFunctions screens. Build first makes every device key unique, then
 * groups devices into players: assigned devices plus merged devices that hold their own (screen,
 * bounds) slot, each with its merged partners and instance guests. It then emits the device list,
 * the screens with slot occupants, the visible options, the custom steps, the profile progress,
 * the checks, the flow and one hint, in that order. Player ids are the primary device's key, so
 * KeyOf, EnsureUniqueKeys and FindDevice must agree on keys.
 */
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Controls.SetupScreen;
using Nucleus.Gaming.Generic.Step;
using Nucleus.Gaming.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rect = Nucleus.Bridge.Contracts.Rect;

namespace Nucleus.Coop.Services.Setup
{
    /// <summary>
    /// Turns the live GameProfile/session into a SetupSnapshot - the single read model the
    /// SetupWizard renders from.
    /// </summary>
    internal static class SetupSnapshotBuilder
    {
        /// <summary>
        /// TemplateKind compares a profile template's GamepadGuid with this value to set its
        /// single-keyboard flag.
        /// </summary>
        private static readonly Guid SingleKeyboardGuid = new Guid("10000000-1000-1000-1000-100000000000");

        /// <summary>How long a pad may sit unidentified before the wizard tells the player its buttons led to nothing.</summary>
        internal static readonly TimeSpan UnidentifiedHintDuration = TimeSpan.FromSeconds(10);

        // The device key is the stable identity the operations address. Falls back to the
        // game's own identity functions for the devices this build didn't key itself.
        public static string KeyOf(PlayerInfo device)
        {
            // The key is computed once and written back onto the device, so later calls return the
            // stored string without recomputing it.
            if (string.IsNullOrEmpty(device.DeviceKey))
            {
                // Only the first HID id takes part; a null HID list passes null.
                device.DeviceKey = DeviceIds.FallbackKey(
                    device.InputType, device.GamepadId, device.GamepadGuid,
                    device.HIDDeviceID?.FirstOrDefault());
            }

            return device.DeviceKey;
        }

        // Keys must be unique or every FindDevice lookup and every rendered id silently picks
        // the wrong device. When two devices somehow share a key, hand one of them a fresh one.
        public static void EnsureUniqueKeys(List<PlayerInfo> devices)
        {
            // KeyOf may assign keys as a side effect, so every device has a key before the
            // comparison below.
            var keys = devices.Select(KeyOf).ToList();
            // The result is read by index alongside keys, so entry i belongs to device i.
            var unique = DeviceIds.MakeUnique(keys);

            for (int i = 0; i < devices.Count; i++)
            {
                var device = devices[i];

                // Only entries that MakeUnique changed are written back; devices whose key was
                // already unique keep it.
                if (unique[i] != keys[i])
                    device.DeviceKey = unique[i];
            }
        }

        /// <summary>
        /// Resolves a wizard id to its device. It returns null when there is no profile instance or
        /// no device with that key.
        /// </summary>
        public static PlayerInfo FindDevice(string id)
        {
            var devices = GameProfile.Instance?.DevicesList;

            if (devices == null)
                return null;

            // De-duplicates keys before the lookup, so the id is compared against the same keys
            // Build emits.
            EnsureUniqueKeys(devices);

            // The first match wins.
            return devices.FirstOrDefault(d => d.DeviceKey == id);
        }

        /// <summary>
        /// The players this setup will launch: every assigned device, plus each merged device
        /// that sits on a screen slot no assigned device already holds.
        /// </summary>
        public static List<PlayerInfo> PlayerPrimaries()
        {
            // A copy, so adding merged devices below leaves AssignedDevices unchanged.
            var primaries = GameProfile.AssignedDevices.ToList();

            foreach (var merged in GameProfile.DevicesToMerge)
            {
                if (merged.ScreenIndex == -1)
                    continue; // not resolved to a screen; PartnersOf can't relate it to a primary

                // A merged device on the same screen index and bounds as a listed player counts as
                // that player's partner, not a new player. For example, with a player on screen 0
                // at (0,0,960,1080), a merged device there is skipped, while one at
                // (960,0,960,1080) becomes a player.
                bool sharesBothHalves = primaries.Any(p =>
                    p.ScreenIndex == merged.ScreenIndex &&
                    p.MonitorBounds == merged.MonitorBounds);

                // Merged devices added earlier are in primaries too, so a later merged device
                // sharing their slot is skipped as well, and a device both assigned and merged is
                // listed once.
                if (sharesBothHalves || primaries.Contains(merged))
                    continue;

                primaries.Add(merged);
            }

            // Assigned devices come first in their own order, then merged ones; Build numbers
            // players from this order.
            return primaries;
        }

        /// <summary>
        /// Every merged device sharing a primary's (screen, monitor) slot.
        /// </summary>
        public static List<PlayerInfo> PartnersOf(PlayerInfo primary) =>
            GameProfile.DevicesToMerge
                .Where(d => !ReferenceEquals(d, primary)
                         && d.ScreenIndex == primary.ScreenIndex
                         && d.MonitorBounds == primary.MonitorBounds
                         && d.ScreenIndex != -1)
                .Distinct()
                .ToList();

        /// <summary>
        /// Which player slot a device (of any half) belongs to.
        /// </summary>
        public static PlayerInfo PlayerOf(PlayerInfo device)
        {
            // Recomputes the player list on every call.
            var players = PlayerPrimaries();

            if (players.Contains(device))
                return device;

            // Returns null for a device that is neither a player nor a partner; guests are not
            // searched here.
            return players.FirstOrDefault(p => PartnersOf(p).Contains(device));
        }

        /// <summary>
        /// Dereferences the session game, GameProfile.Game and GameProfile.Instance without null
        /// checks.
        /// </summary>
        public static SetupSnapshot Build(SetupSession session)
        {
            var info = session.Game;
            var game = GameProfile.Game;
            var profile = GameProfile.Instance;
            var devicesList = profile.DevicesList;
            // This flag decides the MaxGuests source, expand and resize permission, layout
            // locking, expected slots and the profile match below.
            bool profileLoaded = GameProfile.Loaded;

            // Runs before any key is read below, so player ids, device ids and slot occupants all
            // use the de-duplicated keys.
            EnsureUniqueKeys(devicesList);

            // Gamepads is true when any one of the input hooks is enabled, and PlayersPerInstance
            // is floored at 1, so 0 reads as 1.
            var snapshot = new SetupSnapshot
            {
                GameId = info.GameGuid ?? "",
                GameName = game.GameName ?? "",
                TotalBounds = SnapshotMath.ToRect(BoundsFunctions.TotalBounds),

                UseApiIndex = game.MetaInfo.UseApiIndex,
                SaveProfileOnLaunch = game.MetaInfo.SaveProfile,

                AudioOutputs = session.Audio.Current.ToList(),
                CustomAudio = GameProfile.AudioCustomSettings,

                Capabilities = new SetupCapabilities
                {
                    MaxPlayers = game.MaxPlayers,
                    Gamepads = game.Hook.DInputEnabled || game.Hook.XInputEnabled ||
                               game.Hook.XInputReroute || game.Hook.SDL2Enabled || game.Hook.SDL3Enabled ||
                               game.ProtoInput.XinputHook || game.ProtoInput.DinputDeviceHook,
                    Keyboard = game.SupportsKeyboard,
                    MultipleKeyboardsAndMice = game.SupportsMultipleKeyboardsAndMice,
                    PlayersPerInstance = Math.Max(1, game.PlayersPerInstance)
                }
            };

            // ----- players -----------------------------------------------------

            var players = PlayerPrimaries();
            // Maps the primary and each merged partner to their player id, so the device section
            // can set PlayerId.
            var deviceToPlayer = new Dictionary<PlayerInfo, string>();
            // Maps each guest to its host player id, filled later as GuestOfPlayerId; a guest
            // listed under two players keeps the later one.
            var guestToHost = new Dictionary<PlayerInfo, string>();

            // With no screens, every player gets a null screen below, so CanExpand and CanResize
            // are false.
            var screens = BoundsFunctions.Screens ?? Array.Empty<UserScreen>();

            for (int i = 0; i < players.Count; i++)
            {
                // The index i is the player's position, which the slot occupancy lookup relies on.
                var player = players[i];
                // The player's id is the key of its primary device.
                string playerId = KeyOf(player);

                // A ScreenIndex of -1 or past the end leaves the player without a screen.
                var screen = player.ScreenIndex >= 0 && player.ScreenIndex < screens.Length
                    ? screens[player.ScreenIndex]
                    : null;

                // MaxGuests is 0 for non-controllers. For controllers it is CurrentMaxGuests once
                // a profile is loaded, otherwise PlayersPerInstance minus one floored at 0: 4
                // gives 3, 1 gives 0. Empty nicknames and non-positive Steam ids become null, and
                // audio is looked up by position, so the first player reads "AudioInstance1".
                var wire = new SetupPlayer
                {
                    Id = playerId,
                    Number = i + 1,
                    ScreenIndex = player.ScreenIndex,
                    Bounds = SnapshotMath.ToRect(player.MonitorBounds),
                    Nickname = string.IsNullOrEmpty(player.Nickname) ? null : player.Nickname,
                    SteamId = player.SteamID > 0 ? player.SteamID.ToString() : null,
                    MaxGuests = player.IsController
                        ? (profileLoaded ? player.CurrentMaxGuests : Math.Max(0, game.PlayersPerInstance - 1))
                        : 0,
                    CanExpand = screen != null && SnapshotMath.CanExpand(screen.Type, profileLoaded),
                    CanResize = screen != null && SnapshotMath.CanResize(screen.SubScreensBounds.Count, profileLoaded),

                    // Per-player audio is only real when the game lets you customise it.
                    AudioDeviceId = GameProfile.AudioCustomSettings ? AudioOf(i) : null
                };

                // The player's own device comes first in its device list.
                wire.DeviceIds.Add(playerId);
                // The primary maps to its own id.
                deviceToPlayer[player] = playerId;

                // A merged half is a device in its own right, with its own handles.
                foreach (var partner in PartnersOf(player))
                {
                    // Partner keys follow the primary's key in DeviceIds.
                    wire.DeviceIds.Add(KeyOf(partner));
                    // The partner is reported as belonging to this player in the device list.
                    deviceToPlayer[partner] = playerId;
                }

                // Guests are the extra devices this player's instance uses beyond its own.
                foreach (var guest in player.InstanceGuests)
                {
                    // Guest keys go to GuestDeviceIds, separate from the player's own DeviceIds.
                    wire.GuestDeviceIds.Add(KeyOf(guest));
                    guestToHost[guest] = playerId;
                }

                // snapshot.Players keeps the order of players, so index i in both lists names the
                // same player.
                snapshot.Players.Add(wire);
            }

            // ----- devices -----------------------------------------------------

            foreach (var device in devicesList)
            {
                // As in KeyOf, only the first HID id is used for naming and the virtual check.
                var hid = device.HIDDeviceID?.FirstOrDefault();
                string name = DeviceIds.Name(
                    device.InputType, device.GamepadId, device.GamepadName, hid);

                // Every device is emitted, assigned or not; PlayerId and GuestOfPlayerId stay null
                // for a device no player claimed. NeedsButtonPress is only set on controllers that
                // have not shown input yet.
                snapshot.Devices.Add(new SetupDevice
                {
                    Id = KeyOf(device),
                    Kind = DeviceIds.KindOf(device.InputType),
                    Name = name,
                    ApiIndex = device.GamepadId,

                    // True once something has actually been seen on it.
                    Revealed = device.IsInputUsed,

                    NeedsButtonPress = !device.IsInputUsed && device.IsController,

                    IsVirtual = DeviceIds.IsVirtual(hid),

                    PlayerId = deviceToPlayer.TryGetValue(device, out string player) ? player : null,
                    GuestOfPlayerId = guestToHost.TryGetValue(device, out string host) ? host : null
                });
            }

            // ----- screens -----------------------------------------------------

            // Each slot is matched to its occupant by the players' current bounds.
            var playerAreas = players.Select(p => p.MonitorBounds).ToList();

            // With no primary screen, this is Rectangle.Empty, so only a screen with empty bounds
            // would be marked primary.
            var primaryMonitor = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;

            for (int s = 0; s < screens.Length; s++)
            {
                var scr = screens[s];

                // The custom line counts are global to the profile, not per screen.
                var grid = SnapshotMath.Grid(
                    scr.Type, GameProfile.CustomLayout_Hor, GameProfile.CustomLayout_Ver,
                    scr.SubScreensBounds.Count);

                // The resize step is sized from the screen's first slot.
                var firstSlot = scr.SubScreensBounds.Count > 0
                    ? scr.SubScreensBounds.First().Key
                    : Rectangle.Empty;
                // Size.Empty when a profile is loaded or the screen has fewer than four slots. A
                // 960x540 first slot gives a 48x27 step; integer division truncates, so 970 wide
                // gives 48.
                var step = SnapshotMath.ResizeStep(scr.Type, firstSlot, scr.SubScreensBounds.Count, profileLoaded);

                // LayoutLocked mirrors profileLoaded, matching CanExpand and CanResize returning
                // false then.
                var wireScreen = new SetupScreen
                {
                    Index = s,
                    DisplayIndex = scr.DisplayIndex,
                    Bounds = SnapshotMath.ToRect(scr.MonitorBounds),
                    IsPrimary = scr.MonitorBounds == primaryMonitor,
                    Layout = SnapshotMath.ToLayout(scr.Type),
                    Rows = grid.rows,
                    Columns = grid.columns,
                    LayoutLocked = profileLoaded,
                    ResizeStepWidth = step.Width,
                    ResizeStepHeight = step.Height
                };

                // Free-ratio screens emit no slots at all.
                if (scr.Type != UserScreenType.FreeRatio)
                {
                    // Slot indices follow the enumeration order of SubScreensBounds.
                    int slotIndex = 0;

                    foreach (var slot in scr.SubScreensBounds)
                    {
                        // The index refers to playerAreas, which is built from players in the same
                        // order as snapshot.Players, so it indexes snapshot.Players directly. The
                        // first intersecting player wins, and players with empty bounds never
                        // occupy a slot.
                        int occupant = SnapshotMath.OccupantOf(slot.Key, playerAreas);
                        // A slot is expected only when it is empty, a profile is loaded and one of
                        // the profile's ghost bounds overlaps it.
                        bool ghost = occupant < 0 && profileLoaded &&
                                     GameProfile.GhostBounds.Any(g => g.Item1.IntersectsWith(slot.Key));

                        wireScreen.Slots.Add(new SetupSlot
                        {
                            Index = slotIndex++,
                            Bounds = SnapshotMath.ToRect(slot.Key),
                            PlayerId = occupant >= 0 ? snapshot.Players[occupant].Id : null,
                            Expected = ghost
                        });
                    }
                }

                snapshot.Screens.Add(wireScreen);
            }

            // ----- options -----------------------------------------------------

            var options = profile.Options;

            // Hidden options are left out of the snapshot entirely.
            foreach (var option in game.Options.Where(o => !o.Hidden))
            {
                var kind = OptionsCodec.KindOf(option);
                // The value stays null when the profile holds no entry for the key.
                options.TryGetValue(option.Key, out object value);

                var wireOption = new SetupOption
                {
                    Key = option.Key,
                    Name = option.Name ?? option.Key,
                    Description = option.Description ?? "",
                    Kind = kind
                };

                // Choice indices follow the order OptionsCodec.Choices returns, and SelectedIndex
                // is resolved from the stored value.
                if (kind == OptionKind.Choice)
                {
                    var choices = OptionsCodec.Choices(option);

                    for (int c = 0; c < choices.Count; c++)
                    {
                        wireOption.Choices.Add(new OptionChoice
                        {
                            Index = c,
                            Label = OptionsCodec.Label(choices[c])
                        });
                    }

                    wireOption.SelectedIndex = OptionsCodec.Resolve(option, value);
                }
                else if (kind == OptionKind.Text)
                {
                    // Text options always carry a string; a missing value becomes "".
                    wireOption.Text = value?.ToString() ?? "";
                }
                else
                {
                    // Other kinds keep null, so an unset value stays distinguishable from an empty
                    // one.
                    wireOption.Text = value?.ToString();
                }

                snapshot.Options.Add(wireOption);
            }

            // ----- custom steps ------------------------------------------------

            var steps = game.CustomSteps;
            // A null JS file name yields "", giving an empty folder segment in image URLs.
            string handlerFolder = Path.GetFileNameWithoutExtension(game.JsFileName ?? "");

            for (int s = 0; s < steps.Count; s++)
            {
                var step = steps[s];
                var option = step.Option;
                // Stays null when the step has no option or the profile holds no value for it.
                object stored = null;

                if (option != null)
                    options.TryGetValue(option.Key, out stored);

                // Without an option the step has no selection, is never auto-selected and has an
                // empty option key.
                var wireStep = new SetupCustomStep
                {
                    Index = s,
                    Title = step.Title ?? "",
                    OptionKey = option?.Key ?? "",
                    Required = session.IsStepRequired(s),
                    SelectedIndex = option != null ? OptionsCodec.ResolveStepItem(option, stored) : null,
                    AutoSelected = option != null && session.AutoSelectedSteps.Contains(option.Key)
                };

                // A step without an option, or an option without a list, gets no items.
                var items = option?.List;

                for (int i = 0; items != null && i < items.Count; i++)
                {
                    // Non-dictionary items are skipped, but the index i is kept, so item indices
                    // stay aligned with the option's list positions and may leave gaps.
                    if (!(items[i] is IDictionary<string, object>))
                        continue;

                    // An item gets an image URL only when its dictionary yields text for ImageUrl.
                    var imagePath = OptionsCodec.DictionaryText(items[i], "ImageUrl");

                    wireStep.Items.Add(new OptionChoice
                    {
                        Index = i,
                        Label = OptionsCodec.Label(items[i]),
                        Details = OptionsCodec.DictionaryText(items[i], "Details"),
                        ImageUrl = imagePath == null
                            ? null
                            : HandlerImageUrl(handlerFolder, imagePath)
                    });
                }

                snapshot.CustomSteps.Add(wireStep);
            }

            // ----- profile -----------------------------------------------------

            snapshot.Profile = ProfileMatchOf(profileLoaded);

            // ----- checks ------------------------------------------------------

            snapshot.Checks = SetupChecks.Compute(session);

            // ----- flow --------------------------------------------------------

            snapshot.Flow = session.ComputeFlow(snapshot.Checks);

            // ----- hint --------------------------------------------------------

            snapshot.Hint = HintOf(snapshot, session);

            // Checks are computed before the flow and the flow before the hint, because each reads
            // the one before.
            return snapshot;
        }

        // The audio device stored for a player, or "Default" when none is set.
        public static string AudioOf(int index) =>
            GameProfile.AudioInstances.TryGetValue("AudioInstance" + (index + 1), out var device) &&
            !string.IsNullOrEmpty(device)
                ? device
                : AudioOutputs.Default;

        // Handler image URLs are served under the handler's folder name. Each path segment is
        // lower-cased and percent-encoded so a name can't break the URL.
        public static string HandlerImageUrl(string handlerFolder, string relativeUrl)
        {
            // Lower-cases the path and turns backslashes into forward slashes.
            string path = relativeUrl.ToLowerInvariant().Replace('\\', '/');

            // Empty segments are dropped and each remaining one is escaped, so "Img\A B.png"
            // becomes "img/a%20b.png" and a leading slash vanishes.
            var encoded = string.Join("/", path
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));

            // The folder name is escaped as a single segment, so a slash inside it becomes %2F.
            return "https://handlers.nucleus.example/" + Uri.EscapeDataString(handlerFolder) + "/" + encoded;
        }

        private static ProfileMatch ProfileMatchOf(bool loaded)
        {
            // Assigned is 0 and ProfileId null without a loaded profile, while Total and AutoPlay
            // are always read.
            var match = new ProfileMatch
            {
                Loaded = loaded,
                ProfileId = loaded ? (int?)GameProfile.CurrentProfileId : null,
                Assigned = loaded ? GameProfile.TotalAssignedPlayers : 0,
                Total = GameProfile.TotalProfilePlayers,
                AutoPlay = GameProfile.AutoPlay,
                OptionsOutdated = loaded && GameProfile.OptionsOutdated
            };

            // Without a loaded profile, no awaiting player is reported and Ready stays at its
            // default.
            if (!loaded)
                return match;

            // While the profile still has players to fill, the next one is the one awaited;
            // otherwise the first assigned player still waiting for guests is.
            if (GameProfile.TotalAssignedPlayers < GameProfile.TotalProfilePlayers &&
                GameProfile.TotalAssignedPlayers >= 0 &&
                GameProfile.TotalAssignedPlayers < GameProfile.ProfilePlayersList.Count)
            {
                // The awaited player is 1-based: with 2 of 4 assigned, AwaitingPlayer is 3 and its
                // kind comes from ProfilePlayersList[2]. The bounds checks above keep that index
                // inside the list.
                match.AwaitingPlayer = GameProfile.TotalAssignedPlayers + 1;
                match.AwaitingKind = TemplateKind(GameProfile.ProfilePlayersList[GameProfile.TotalAssignedPlayers]);
            }
            else
            {
                // Picks the first assigned device still marked as waiting for guests.
                int waiting = GameProfile.AssignedDevices.FindIndex(p => p.WaitGuests);

                if (waiting >= 0)
                {
                    match.AwaitingPlayer = waiting + 1;
                    match.AwaitingKind = DeviceIds.KindOf(GameProfile.AssignedDevices[waiting].InputType);
                }
            }

            // Ready is only computed for a loaded profile.
            match.Ready = SetupSession.PlayersValid();
            return match;
        }

        // The kind of device a profile player still to be added wants.
        private static DeviceKind TemplateKind(PlayerInfo template)
        {
            // The kind is decided in DeviceIds from these flags. hidCount only counts non-empty HID
            // ids, so null or blank entries don't add to it.
            bool xinput = template.IsXInput;
            bool dinput = template.IsDInput;
            bool sdl = template.IsSDL2 || template.IsSDL3;
            // Plain value comparison of the template's GamepadGuid with the fixed keyboard Guid.
            bool singleKeyboard = template.GamepadGuid == SingleKeyboardGuid;
            bool rawMouse = template.IsRawMouse;
            int hidCount = template.HIDDeviceID?.Count(h => !string.IsNullOrEmpty(h)) ?? 0;

            return DeviceIds.TemplateKind(xinput, dinput, sdl, singleKeyboard, rawMouse, hidCount);
        }

        /// <summary>
        /// Returns the first real controller that has shown no input and whose identification
        /// failed less than UnidentifiedHintDuration ago. With a failure at 12:00:00 UTC, 12:00:09
        /// returns it and 12:00:10 does not, because the comparison is strict. DateTime.MinValue
        /// means no failure was recorded.
        /// </summary>
        internal static PlayerInfo UnidentifiedPad(IEnumerable<PlayerInfo> devices, DateTime nowUtc)
        {
            if (devices == null)
                return null;

            return devices.FirstOrDefault(d =>
                d.IsController && !d.IsInputUsed && !d.IsFake &&
                d.IdentificationFailedUtc != DateTime.MinValue &&
                nowUtc - d.IdentificationFailedUtc < UnidentifiedHintDuration);
        }

        // Re-evaluated whenever the snapshot is rebuilt so it clears itself when the subject
        // arrives rather than being remembered as spoken state.
        private static SetupHint HintOf(SetupSnapshot snapshot, SetupSession session)
        {
            // Local helper that builds a hint from a code, the translated text and its arguments.
            SetupHint Hint(string code, string text, params string[] args) => new SetupHint
            {
                Code = code,
                Text = text,
                Args = args.ToList()
            };

            // Assumes Flow.Current is a valid index into Flow.Steps.
            var step = snapshot.Flow.Steps[snapshot.Flow.Current];

            if (step.Kind == SetupStepKind.Custom)
            {
                // A missing custom step index reads as step 0.
                var customStep = snapshot.CustomSteps[step.CustomStepIndex.GetValueOrDefault()];

                // The hint goes away once an item is selected.
                if (customStep.SelectedIndex.HasValue)
                    return null;

                return Hint("pickStepItem", I18n.T("host.setup.hints.pickStepItem", new { Title = customStep.Title }), customStep.Title);
            }

            // Only the players step and custom steps produce hints.
            if (step.Kind != SetupStepKind.Players)
                return null;

            // A loaded profile that still waits for a player is reported before anything else.
            if (snapshot.Profile.Loaded && !snapshot.Profile.Ready &&
                snapshot.Profile.AwaitingPlayer.HasValue)
            {
                var awaiting = snapshot.Profile.AwaitingPlayer.Value.ToString();
                return Hint("profileWaitingForPlayer",
                    I18n.T("host.setup.hints.profileWaitingForPlayer",
                        new { Awaiting = awaiting }),
                    awaiting);
            }

            // Virtual devices do not count, so a list holding only virtual devices still reports
            // none.
            if (snapshot.Devices.Count(d => !d.IsVirtual) == 0)
            {
                return Hint("noDevices", I18n.T("host.setup.hints.noDevices", null));
            }

            // Reads the profile's devices rather than snapshot.Devices, because the failure time
            // is not part of SetupDevice. Since it uses the current time, the hint disappears on
            // the first rebuild after the window ends.
            var unidentifiedPad = UnidentifiedPad(
                GameProfile.Instance?.DevicesList, DateTime.UtcNow);

            if (unidentifiedPad != null)
            {
                var game = GameProfile.Game;
                // Slot mode chooses a different text when the game neither reorders devices nor
                // creates a single device file; the hint argument is the pad's key.
                bool slotMode = game != null && !game.UseDevReorder && !game.CreateSingleDeviceFile;
                return Hint("padNotIdentified",
                    I18n.T(slotMode ? "host.setup.hints.padNotIdentifiedSlotMode" : "host.setup.hints.padNotIdentified", null),
                    KeyOf(unidentifiedPad));
            }

            if (snapshot.Players.Count == 0)
            {
                // Virtual devices are ignored when deciding whether anything has been identified
                // yet.
                bool anyRevealed = snapshot.Devices.Any(d => d.Revealed && !d.IsVirtual);

                if (!anyRevealed)
                    return Hint("pressButtonToIdentify", I18n.T("host.setup.hints.pressButtonToIdentify", null));

                return Hint("dragPlayersToScreens", I18n.T("host.setup.hints.dragPlayersToScreens", null));
            }

            // Once players exist and nothing above applies, no hint is shown.
            return null;
        }
    }
}
