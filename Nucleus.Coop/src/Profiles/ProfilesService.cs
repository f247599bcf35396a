/*
 * Serves game profiles to the bridge. It lists stored profiles as summaries, loads, unloads and
 * deletes them, and reads and writes the current profile's settings. Each call first checks that
 * the setup session is open or editable. Calls that change state then notify the session through
 * AfterProfileReset, ProfilesChanged, RequestRefresh or CommitCommand. Summaries are built here
 * from GameProfile's raw JSON, while settings pass through ProfileSettingsModel, filled from the
 * request and written by its Apply, with errors collected through the session's CaptureErrors.
 * Audio choices come from the session's audio list, refreshed before settings are read and when a
 * save names an unknown device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Settings;
using Nucleus.Coop.Services.Setup;
using Nucleus.Gaming;
using Nucleus.Gaming.App;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Device;
using Nucleus.Gaming.Localization;
using Nucleus.Gaming.Tools.MonitorsDpiScaling;
using Nucleus.Gaming.UI;

namespace Nucleus.Coop.Services.Profiles
{
    internal sealed class ProfilesService : IProfilesService
    {
        private readonly SetupSession session;

        public ProfilesService(SetupSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// True when profiles are turned off app-wide or by the current game's metadata; the
        /// null-conditional means having no current game leaves profiles enabled.
        /// </summary>
        private static bool ProfilesDisabled
        {
            get { return App_Misc.DisableGameProfiles || GameProfile.Game?.MetaInfo.DisableProfiles == true; }
        }

        public List<ProfileSummary> List()
        {
            session.EnsureOpen();
            // With profiles disabled, the list comes back empty rather than failing.
            if (ProfilesDisabled) return new List<ProfileSummary>();
            var summaries = GameProfile.ReadProfiles()
                .Select(p => Summary(p.Key, p.Value))
                .ToList();
            // The recycle-bin check runs only when there is something to list, and its one answer
            // is copied to every summary.
            if (summaries.Count > 0)
            {
                bool recycleBin = FileUtil.HasRecycleBin(Globals.GameProfilesFolder);
                summaries.ForEach(p => p.RecycleBin = recycleBin);
            }

            return summaries;
        }

        /// <summary>
        /// Builds a summary from one stored profile's JSON; a null object yields just the id and an
        /// "unreadable" note.
        /// </summary>
        internal static ProfileSummary Summary(int id, JObject json)
        {
            var summary = new ProfileSummary { Id = id };
            if (json == null)
            {
                summary.Notes = I18n.T("host.profiles.unreadable");
                return summary;
            }

            summary.Title = (string)json["Title"] ?? "";
            summary.Notes = (string)json["Notes"] ?? "";
            // A missing AutoPlay object or Enabled value reads as false.
            summary.AutoPlay = (bool?)json["AutoPlay"]?["Enabled"] ?? false;
            if (json["Data"] is JArray players)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    JToken data = players[i];
                    DeviceKind device = TemplateKind(data);
                    // Guests counts the non-empty comma-separated entries: "a,,b" counts 2.
                    string guests = data["Guests"]?["GUIDS"]?.ToString() ?? "";
                    summary.PlayerList.Add(new ProfilePlayer
                    {
                        Number = ((int?)data["PlayerID"] ?? i) + 1,
                        Nickname = (string)data["Nickname"],
                        Device = device,
                        ScreenIndex = (int?)data["ScreenIndex"] ?? 0,
                        Guests = guests.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length,
                    });
                    // XInput, DInput and SDL count as gamepads; every other kind counts toward
                    // KeyboardMice.
                    if (device == DeviceKind.XInput || device == DeviceKind.DInput || device == DeviceKind.Sdl)
                    {
                        summary.Gamepads++;
                    }
                    else
                    {
                        summary.KeyboardMice++;
                    }
                }

                // Reordered so the list follows player numbers rather than array order.
                summary.PlayerList = summary.PlayerList.OrderBy(p => p.Number).ToList();
                // Players is the array length, so it equals Gamepads plus KeyboardMice.
                summary.Players = players.Count;
            }

            return summary;
        }

        /// <summary>
        /// A slot whose GamepadGuid parses and equals this value passes true as the fourth flag to
        /// DeviceIds.TemplateKind.
        /// </summary>
        private static readonly Guid SingleKeyboardGuid = new Guid("10000000-1000-1000-1000-100000000000");

        private static DeviceKind TemplateKind(JToken data)
        {
            // Only non-empty HID ids count, and a missing array counts 0; the SDL2 and SDL3 flags
            // merge into one.
            int hidDevices = (data["HIDDeviceID"] as JArray)?.Count(h => !string.IsNullOrEmpty(h.ToString())) ?? 0;
            return DeviceIds.TemplateKind(
                (bool?)data["IsXInput"] == true,
                (bool?)data["IsDInput"] == true,
                (bool?)data["IsSDL2"] == true || (bool?)data["IsSDL3"] == true,
                Guid.TryParse((string)data["GamepadGuid"], out Guid guid) && guid == SingleKeyboardGuid,
                (bool?)data["IsRawMouse"] == true,
                hidDevices);
        }

        public SetupSnapshot Load(ProfileRequest request)
        {
            session.EnsureEditable();
            if (ProfilesDisabled)
            {
                throw SetupSession.Conflict("profilesDisabled", I18n.T("host.profiles.errors.disabled"));
            }

            // Checked first, so an unknown id is reported as NotFound rather than as a failed
            // load.
            if (!GameProfile.ReadProfiles().Any(p => p.Key == request.ProfileId))
            {
                throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.profiles.errors.notFound"),
                    new { id = request.ProfileId });
            }

            // AfterProfileReset runs whether or not the load worked. On failure, the first
            // captured message becomes the conflict text, with a generic one when nothing was
            // captured.
            bool loaded = session.CaptureErrors(() => GameProfile.Instance.LoadGameProfile(request.ProfileId), out List<string> captured);
            session.AfterProfileReset(null);
            if (!loaded)
            {
                throw SetupSession.Conflict("profileInvalid", captured.FirstOrDefault() ?? I18n.T("host.profiles.errors.cannotLoad"));
            }

            // The committed session state is the snapshot returned to the caller.
            return session.CommitCommand();
        }

        public SetupSnapshot Unload()
        {
            session.EnsureEditable();
            // Unload resets the current profile, then follows the same reset-and-commit steps as
            // Load.
            GameProfile.Instance.Reset();
            session.AfterProfileReset(null);
            return session.CommitCommand();
        }

        public void Delete(ProfileRequest request)
        {
            session.EnsureEditable();
            // A false result from DeleteProfile is reported as NotFound.
            if (!GameProfile.DeleteProfile(request.ProfileId))
            {
                throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.profiles.errors.notFound"),
                    new { id = request.ProfileId });
            }

            // After a delete, the session is reset, told the profile list changed and asked to
            // refresh; no snapshot is returned.
            session.AfterProfileReset(null);
            session.ProfilesChanged();
            session.RequestRefresh();
        }

        public ProfileSettings GetSettings()
        {
            session.EnsureOpen();
            var model = ProfileSettingsModel.FromCurrent();
            // Refreshed before AudioChoices and slot devices are read, so both reflect current
            // outputs.
            session.Audio.Refresh();
            var settings = new ProfileSettings
            {
                IsNew = model.IsNew,
                Title = model.Title,
                Notes = model.Notes,
                AutoPlay = model.AutoPlay,
                UseNicknames = model.UseNicknames,
                AutoDesktopScaling = model.AutoDesktopScaling,
                SplitDivider = model.SplitDiv,
                SplitDividerHideDesktopOnly = model.SplitDivHideDesktopOnly,
                SplitDividerColor = model.SplitDivColor,
                CustomLayoutHorizontalLines = model.CustomLayoutHor,
                CustomLayoutVerticalLines = model.CustomLayoutVer,
                CustomLayoutMaxPlayers = model.CustomLayoutMax,
                WindowSetupDelayMs = model.WindowsSetupTimingMs,
                PauseBetweenInstancesSec = model.PauseBetweenInstanceLaunchSec,
                Network = model.Network,
                CustomAudio = model.AudioCustom,
                CutscenesKeepAspectRatio = model.CutscenesKeepAspectRatio,
                CutscenesMuteAudioOnly = model.CutscenesMuteAudioOnly,
                CutscenesUnfocus = model.CutscenesUnfocus,
                WindowsMerger = model.WindowsMerger,
                LosslessHook = model.LosslessHook,
                MergerResolution = model.MergerResolution,
                NetworkChoices = NetworkChoices(),
                AudioChoices = session.Audio.Current.ToList(),
                MergerResolutionChoices = MergerResolutionChoices(),
                SplitDividerColorChoices = BackgroundColors.ColorsDictionnary.Keys
                    .Select(name => new SettingChoice
                    {
                        Value = name,
                        Label = SettingsCatalog.SplitColorLabel(name),
                    })
                    .ToList(),
            };

            for (int i = 0; i < model.Slots.Count; i++)
            {
                ProfileSlotModel slot = model.Slots[i];
                settings.Slots.Add(new ProfileSlot
                {
                    Nickname = slot.Nickname,
                    SteamId = slot.SteamId,
                    SteamIdLocked = slot.SteamIdLocked,
                    IdealProcessor = slot.IdealProcessor,
                    Affinity = slot.Affinity,
                    PriorityClass = slot.PriorityClass,
                    AudioDevice = i < 8 && model.AudioInstances.TryGetValue("AudioInstance" + (i + 1), out string d) ? d : AudioOutputs.Default,
                });
            }

            return settings;
        }

        public List<ValidationError> SaveSettings(ProfileSettings settings)
        {
            session.EnsureEditable();
            // Read fresh, so values the request doesn't carry, such as IsNew, StopUINav and locked
            // Steam ids, keep their stored values.
            var current = ProfileSettingsModel.FromCurrent();
            var model = new ProfileSettingsModel
            {
                IsNew = current.IsNew,
                Title = settings.Title ?? "",
                Notes = settings.Notes ?? "",
                AutoPlay = settings.AutoPlay,
                UseNicknames = settings.UseNicknames,
                AutoDesktopScaling = settings.AutoDesktopScaling,
                SplitDiv = settings.SplitDivider,
                SplitDivHideDesktopOnly = settings.SplitDividerHideDesktopOnly,
                SplitDivColor = string.IsNullOrEmpty(settings.SplitDividerColor) ? "Black" : settings.SplitDividerColor,
                CustomLayoutHor = settings.CustomLayoutHorizontalLines,
                CustomLayoutVer = settings.CustomLayoutVerticalLines,
                CustomLayoutMax = settings.CustomLayoutMaxPlayers,
                WindowsSetupTimingMs = settings.WindowSetupDelayMs,
                PauseBetweenInstanceLaunchSec = settings.PauseBetweenInstancesSec,
                Network = string.IsNullOrEmpty(settings.Network) ? "Automatic" : settings.Network,
                AudioCustom = settings.CustomAudio,
                CutscenesKeepAspectRatio = settings.CutscenesKeepAspectRatio,
                CutscenesMuteAudioOnly = settings.CutscenesMuteAudioOnly,
                CutscenesUnfocus = settings.CutscenesUnfocus,
                StopUINav = current.StopUINav,
                WindowsMerger = settings.WindowsMerger,
                LosslessHook = settings.LosslessHook,
                MergerResolution = settings.MergerResolution ?? "",
            };

            var errors = new List<ValidationError>();
            var slotsIn = settings.Slots ?? new List<ProfileSlot>();
            var existingSlots = current.Slots;
            // Slots follow the stored profile's count, not the request's. Extra incoming slots are
            // ignored, and a missing or null slot keeps its stored values. A locked Steam id is
            // never overwritten.
            for (int i = 0; i < existingSlots.Count; i++)
            {
                ProfileSlotModel existing = existingSlots[i];
                ProfileSlot slot = i < slotsIn.Count ? slotsIn[i] : null;
                model.Slots.Add(new ProfileSlotModel
                {
                    Nickname = slot?.Nickname ?? existing.Nickname,
                    SteamId = !existing.SteamIdLocked ? slot?.SteamId ?? existing.SteamId : existing.SteamId,
                    SteamIdLocked = existing.SteamIdLocked,
                    IdealProcessor = slot?.IdealProcessor ?? existing.IdealProcessor,
                    Affinity = slot?.Affinity ?? existing.Affinity,
                    PriorityClass = slot?.PriorityClass ?? existing.PriorityClass,
                });
            }

            // Only an unknown selection earns a rescan; every slot then gets validated.
            if (slotsIn.Take(8).Any(s => !string.IsNullOrEmpty(s?.AudioDevice) && !session.Audio.IsKnown(s.AudioDevice)))
            {
                session.Audio.Refresh();
            }

            // Each of the eight audio keys takes the incoming device if one is given, else the
            // stored one, else the default. Only positions the request covers are validated, so
            // with three incoming slots, keys 4 to 8 keep their values unchecked.
            for (int i = 0; i < 8; i++)
            {
                string key = "AudioInstance" + (i + 1);
                string claimed = i < slotsIn.Count && !string.IsNullOrEmpty(slotsIn[i]?.AudioDevice)
                    ? slotsIn[i].AudioDevice
                    : current.AudioInstances.TryGetValue(key, out string existing) ? existing : AudioOutputs.Default;
                if (i < slotsIn.Count && !session.Audio.IsKnown(claimed))
                {
                    errors.Add(new ValidationError { Field = "slots.audioDevice", Index = i, Message = I18n.T("host.profiles.errors.audioUnavailable") });
                }

                model.AudioInstances[key] = claimed;
            }

            // Any unavailable audio device ends the save before Apply runs, so nothing is written.
            if (errors.Count > 0) return errors;

            // IsNew is read before Apply. For a profile that was new, the reset and
            // ProfilesChanged steps are skipped and only a refresh is requested.
            bool wasNew = model.IsNew;
            List<ProfileSettingsError> fieldErrors = session.CaptureErrors(() => model.Apply(), out var captured);
            // Field errors returned by Apply are mapped one-to-one onto validation errors with the
            // same field, index and message.
            errors.AddRange(fieldErrors.Select(e => new ValidationError { Field = e.Field, Index = e.Index, Message = e.Message }));

            if (errors.Count == 0)
            {
                if (!wasNew)
                {
                    session.AfterProfileReset(null);
                    session.ProfilesChanged();
                }

                session.RequestRefresh();
            }

            return errors;
        }

        private static List<SettingChoice> NetworkChoices()
        {
            // "Automatic" always comes first, then each interface that is up and has an IPv4
            // unicast address, listed once by name.
            var choices = new List<SettingChoice> { new SettingChoice { Value = "Automatic", Label = I18n.T("common.automatic") } };
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (!nic.GetIPProperties().UnicastAddresses.Any(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) continue;
                    if (!choices.Any(c => c.Value == nic.Name))
                    {
                        choices.Add(new SettingChoice { Value = nic.Name, Label = nic.Name });
                    }
                }
            }
            catch (Exception)
            {
            }

            return choices;
        }

        private static List<SettingChoice> MergerResolutionChoices()
        {
            var resolutions = new List<string>();
            try
            {
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    var devMode = new MonitorsDpiScaling.DEVMODE();
                    // Mode indexes 0, 1, 2 and so on are queried until EnumDisplaySettings returns
                    // false.
                    for (int i = 0; MonitorsDpiScaling.EnumDisplaySettings(screen.DeviceName, i, ref devMode); i++)
                    {
                        string resolution = string.Format("{0}X{1}", devMode.dmPelsWidth, devMode.dmPelsHeight);
                        // Keeps modes that fit the screen's bounds, each distinct size once across
                        // all screens: on a 1920×1080 screen, 1920X1080 stays and 2560X1440 is
                        // dropped.
                        if (devMode.dmPelsWidth <= screen.Bounds.Width && devMode.dmPelsHeight <= screen.Bounds.Height
                            && !resolutions.Contains(resolution))
                        {
                            resolutions.Add(resolution);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The value keeps the "1920X1080" form, while the label shows "1920 × 1080".
            return resolutions.Select(r => new SettingChoice { Value = r, Label = r.Replace("X", " × ") }).ToList();
        }
    }
}
