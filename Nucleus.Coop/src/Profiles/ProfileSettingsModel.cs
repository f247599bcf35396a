/*
 * Carries the current profile's settings between GameProfile, which holds them as static state,
 * and the settings page. FromCurrent copies every value, and one slot per player, into a fresh
 * model. The caller edits that model and then calls Apply. Apply takes a second snapshot with
 * FromCurrent and validates only the values that differ from it, so a stored value that the rules
 * would now refuse never blocks a save. Only when nothing is refused does Apply write the fields,
 * audio outputs and player slots back, and it saves to disk only for a profile that is already
 * loaded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nucleus.Coop.Services.Settings;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Localization;
using Nucleus.Gaming.UI;

namespace Nucleus.Coop.Services.Profiles
{
    /// <summary>
    /// The settings of the current profile: read from GameProfile by FromCurrent, and written
    /// back by Apply. A profile that is already saved is saved again; a new one keeps the values
    /// until it is saved.
    /// </summary>
    internal sealed class ProfileSettingsModel
    {
        /// <summary>Each custom layout line count allows 0 to 5, as the app's layout settings do.</summary>
        private const int MaxCustomLayoutLines = 5;

        /// <summary>
        /// True when GameProfile has no loaded profile; Apply then writes the values without
        /// calling UpdateGameProfile.
        /// </summary>
        public bool IsNew { get; set; }
        public string Title { get; set; } = "";
        public string Notes { get; set; } = "";
        public bool AutoPlay { get; set; }
        public bool UseNicknames { get; set; }
        public bool AutoDesktopScaling { get; set; }
        public bool SplitDiv { get; set; }
        public bool SplitDivHideDesktopOnly { get; set; }
        /// <summary>
        /// These defaults apply only to a model built directly; FromCurrent replaces each one with
        /// GameProfile's value and falls back to the same default when that value is null.
        /// </summary>
        public string SplitDivColor { get; set; } = "Black";
        public int CustomLayoutHor { get; set; }
        public int CustomLayoutVer { get; set; }
        public int CustomLayoutMax { get; set; }
        public int WindowsSetupTimingMs { get; set; }
        public int PauseBetweenInstanceLaunchSec { get; set; }
        public string Network { get; set; } = "Automatic";
        public bool AudioCustom { get; set; }
        public bool CutscenesKeepAspectRatio { get; set; }
        public bool CutscenesMuteAudioOnly { get; set; }
        public bool CutscenesUnfocus { get; set; }
        public bool StopUINav { get; set; }
        public bool WindowsMerger { get; set; }
        public bool LosslessHook { get; set; }
        public string MergerResolution { get; set; } = "";

        /// <summary>One per player of the profile, in order.</summary>
        public List<ProfileSlotModel> Slots { get; } = new List<ProfileSlotModel>();

        /// <summary>The output of each instance, keyed AudioInstance1 to AudioInstance8.</summary>
        public IDictionary<string, string> AudioInstances { get; } = new Dictionary<string, string>();

        public static ProfileSettingsModel FromCurrent()
        {
            // Null strings from GameProfile become the same defaults the properties start with, so
            // two snapshots taken from an unchanged GameProfile compare equal in Validate.
            var model = new ProfileSettingsModel
            {
                IsNew = !GameProfile.Loaded,
                Title = GameProfile.Title ?? "",
                Notes = GameProfile.Notes ?? "",
                AutoPlay = GameProfile.AutoPlay,
                UseNicknames = GameProfile.UseNicknames,
                AutoDesktopScaling = GameProfile.AutoDesktopScaling,
                SplitDiv = GameProfile.SplitDiv,
                SplitDivHideDesktopOnly = GameProfile.HideDesktopOnly,
                SplitDivColor = GameProfile.SplitDivColor ?? "Black",
                CustomLayoutHor = GameProfile.CustomLayout_Hor,
                CustomLayoutVer = GameProfile.CustomLayout_Ver,
                CustomLayoutMax = GameProfile.CustomLayout_Max,
                WindowsSetupTimingMs = GameProfile.WindowsSetupTiming,
                PauseBetweenInstanceLaunchSec = GameProfile.PauseBetweenInstanceLaunch,
                Network = GameProfile.Network ?? "Automatic",
                AudioCustom = GameProfile.AudioCustomSettings,
                CutscenesKeepAspectRatio = GameProfile.Cts_KeepAspectRatio,
                CutscenesMuteAudioOnly = GameProfile.Cts_MuteAudioOnly,
                CutscenesUnfocus = GameProfile.Cts_Unfocus,
                StopUINav = GameProfile.StopUINav,
                WindowsMerger = GameProfile.EnableWindowsMerger,
                LosslessHook = GameProfile.EnableLosslessHook,
                MergerResolution = GameProfile.MergerResolution ?? "",
            };

            // Slots follow the order of ProfilePlayersList, so slot i in Apply and Validate always
            // maps back to player i.
            var game = GameProfile.Game;
            for (int i = 0; i < GameProfile.ProfilePlayersList.Count; i++)
            {
                PlayerInfo player = GameProfile.ProfilePlayersList[i];
                // A SteamID of 0 or less shows as an empty string, and Apply turns an empty string
                // back into 0. For example, if the handler array holds two IDs, slots 0 and 1 are
                // locked and slot 2 is not.
                model.Slots.Add(new ProfileSlotModel
                {
                    Nickname = player.Nickname ?? "",
                    SteamId = player.SteamID > 0 ? player.SteamID.ToString(CultureInfo.InvariantCulture) : "",
                    // Steam IDs supplied by the handler lock the players its array covers, as in
                    // the setup.
                    SteamIdLocked = game != null && game.UseHandlerSteamIds && game.PlayerSteamIDs != null && i < game.PlayerSteamIDs.Length,
                    IdealProcessor = player.IdealProcessor ?? "",
                    Affinity = player.Affinity ?? "",
                    PriorityClass = player.PriorityClass ?? "",
                });
            }

            // Entries are copied into the model's own dictionary, so edits to the model reach
            // GameProfile only through Apply.
            foreach (var pair in GameProfile.AudioInstances)
            {
                model.AudioInstances[pair.Key] = pair.Value;
            }

            return model;
        }

        /// <summary>
        /// Writes the settings into GameProfile and saves a profile that already exists. Returns
        /// the values the rules refuse, and then writes nothing. A value equal to the current one
        /// is accepted as it is.
        /// </summary>
        public List<ProfileSettingsError> Apply()
        {
            // Validates against a fresh snapshot rather than the values this model started with,
            // so a change made in GameProfile since the model was read becomes the baseline.
            var errors = Validate(FromCurrent());
            // Any refusal returns before the first write, so a refused Apply leaves GameProfile
            // exactly as it was.
            if (errors.Count > 0) return errors;

            GameProfile.Title = Title ?? "";
            GameProfile.Notes = Notes ?? "";
            GameProfile.AutoPlay = AutoPlay;
            GameProfile.UseNicknames = UseNicknames;
            GameProfile.AutoDesktopScaling = AutoDesktopScaling;
            GameProfile.SplitDiv = SplitDiv;
            GameProfile.HideDesktopOnly = SplitDivHideDesktopOnly;
            GameProfile.SplitDivColor = SplitDivColor;
            GameProfile.CustomLayout_Hor = CustomLayoutHor;
            GameProfile.CustomLayout_Ver = CustomLayoutVer;
            GameProfile.CustomLayout_Max = CustomLayoutMax;
            GameProfile.WindowsSetupTiming = WindowsSetupTimingMs;
            GameProfile.PauseBetweenInstanceLaunch = PauseBetweenInstanceLaunchSec;
            GameProfile.Network = Network;
            GameProfile.AudioCustomSettings = AudioCustom;
            // The two audio flags are always written as opposites: custom on means default off,
            // and custom off means default on.
            GameProfile.AudioDefaultSettings = !AudioCustom;
            GameProfile.Cts_KeepAspectRatio = CutscenesKeepAspectRatio;
            GameProfile.Cts_MuteAudioOnly = CutscenesMuteAudioOnly;
            GameProfile.Cts_Unfocus = CutscenesUnfocus;
            GameProfile.StopUINav = StopUINav;
            GameProfile.EnableWindowsMerger = WindowsMerger;
            GameProfile.EnableLosslessHook = LosslessHook;
            GameProfile.MergerResolution = MergerResolution ?? "";
            // Keys in the model are overwritten or added; a key that exists only in GameProfile is
            // left as it is.
            foreach (var pair in AudioInstances)
            {
                GameProfile.AudioInstances[pair.Key] = pair.Value;
            }

            var players = GameProfile.ProfilePlayersList;
            // Stops at the shorter of the two lists, so extra slots are ignored and extra players
            // keep their current values.
            for (int i = 0; i < Slots.Count && i < players.Count; i++)
            {
                ProfileSlotModel slot = Slots[i];
                players[i].Nickname = slot.Nickname ?? "";
                // An empty Steam ID is stored as 0, the same value that FromCurrent shows as
                // empty.
                players[i].SteamID = string.IsNullOrEmpty(slot.SteamId) ? 0 : long.Parse(slot.SteamId, CultureInfo.InvariantCulture);
                players[i].IdealProcessor = slot.IdealProcessor ?? "";
                players[i].Affinity = slot.Affinity ?? "";
                players[i].PriorityClass = slot.PriorityClass ?? "";
            }

            // UpdateGameProfile is called only for a loaded profile; for a new one the written
            // values stay in GameProfile's memory.
            if (!IsNew)
            {
                GameProfile.UpdateGameProfile();
            }

            // Always empty at this point, which tells the caller the values were written.
            return errors;
        }

        /// <summary>
        /// Each rule fires only when the value differs from current, so an unchanged value is
        /// accepted even if it is out of range or no longer offered. Every refusal is collected,
        /// not just the first one.
        /// </summary>
        private List<ProfileSettingsError> Validate(ProfileSettingsModel current)
        {
            var errors = new List<ProfileSettingsError>();
            // Adds one error; index is set only for per-slot fields.
            void Refuse(string field, string message, int? index = null) =>
                errors.Add(new ProfileSettingsError { Field = field, Index = index, Message = message });

            // For example, if both the current and the new value are 7, the check passes; if the
            // new value is 6, it is refused with the 0 to 5 range message.
            if (CustomLayoutHor != current.CustomLayoutHor && (CustomLayoutHor < 0 || CustomLayoutHor > MaxCustomLayoutLines))
                Refuse("customLayoutHorizontalLines", Range(0, MaxCustomLayoutLines));
            if (CustomLayoutVer != current.CustomLayoutVer && (CustomLayoutVer < 0 || CustomLayoutVer > MaxCustomLayoutLines))
                Refuse("customLayoutVerticalLines", Range(0, MaxCustomLayoutLines));
            if (SplitDivColor != current.SplitDivColor && !BackgroundColors.ColorsDictionnary.ContainsKey(SplitDivColor))
                Refuse("splitDividerColor", I18n.T("host.settings.errors.notAChoice"));
            if (Network != current.Network && !SystemChoices.NetworkAdapters().Any(c => c.Value == Network))
                Refuse("network", I18n.T("host.settings.errors.notAChoice"));
            // A changed merger resolution that is empty is always accepted; only a non-empty value
            // must match one of the listed resolutions.
            if (MergerResolution != current.MergerResolution && !string.IsNullOrEmpty(MergerResolution) && !SystemChoices.MergerResolutions().Any(c => c.Value == MergerResolution))
                Refuse("mergerResolution", I18n.T("host.settings.errors.notAChoice"));

            // Mute audio only excludes the two other cutscenes options; the error goes on the
            // first of them that changed.
            if (CutscenesMuteAudioOnly && (CutscenesKeepAspectRatio || CutscenesUnfocus))
            {
                // The error goes to the first option that changed. If muting was just turned on
                // while keep aspect ratio was already on, the field is cutscenesMuteAudioOnly. If
                // muting was already on and unfocus was just turned on, the field is
                // cutscenesUnfocus. If none of the three changed, field stays null and the stored
                // conflict is accepted.
                string field = CutscenesMuteAudioOnly != current.CutscenesMuteAudioOnly ? "cutscenesMuteAudioOnly"
                    : CutscenesKeepAspectRatio && CutscenesKeepAspectRatio != current.CutscenesKeepAspectRatio ? "cutscenesKeepAspectRatio"
                    : CutscenesUnfocus && CutscenesUnfocus != current.CutscenesUnfocus ? "cutscenesUnfocus"
                    : null;
                if (field != null) Refuse(field, I18n.T("host.settings.rules.cutscenesMuteAudioOnly"));
            }

            // Slots beyond the snapshot's player count are not checked, and Apply never writes
            // them either.
            for (int i = 0; i < Slots.Count && i < current.Slots.Count; i++)
            {
                ProfileSlotModel slot = Slots[i], before = current.Slots[i];
                if (slot.Nickname != before.Nickname)
                {
                    // A null nickname is checked as an empty string.
                    string error = PlayerIdentitiesRules.CheckNickname(slot.Nickname ?? "");
                    if (error != null) Refuse("slots.nickname", error, i);
                }

                // An empty Steam ID is always accepted, because Apply stores it as 0.
                if (slot.SteamId != before.SteamId && !string.IsNullOrEmpty(slot.SteamId) && !PlayerIdentitiesRules.SteamIdPattern.IsMatch(slot.SteamId))
                    Refuse("slots.steamId", I18n.T("host.settings.players.errors.steamIdFormat"), i);
            }

            return errors;
        }

        /// <summary>
        /// Fills the localized range message with min and max as named values.
        /// </summary>
        private static string Range(int min, int max)
        {
            return I18n.T("host.settings.errors.range", new { min, max });
        }
    }

    /// <summary>A player of the current profile, as the settings show it.</summary>
    internal sealed class ProfileSlotModel
    {
        public string Nickname { get; set; } = "";

        /// <summary>17 digits, or empty for none.</summary>
        public string SteamId { get; set; } = "";

        /// <summary>The handler supplies this player's Steam ID, so it cannot be changed.</summary>
        public bool SteamIdLocked { get; set; }

        public string IdealProcessor { get; set; } = "";
        public string Affinity { get; set; } = "";
        public string PriorityClass { get; set; } = "";
    }

    /// <summary>A value of the profile settings that the rules refuse.</summary>
    internal sealed class ProfileSettingsError
    {
        /// <summary>
        /// The refused setting's name as the page knows it, such as network or slots.nickname.
        /// </summary>
        public string Field { get; set; } = "";

        /// <summary>The slot, for the slots' fields.</summary>
        public int? Index { get; set; }

        public string Message { get; set; } = "";
    }
}
