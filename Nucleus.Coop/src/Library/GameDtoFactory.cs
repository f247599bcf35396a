/*
 * Builds the website's GameSummary and GameDetails records from a library entry. Summary draws on
 * the handler, its metadata, the asset files and the icon cache, while Details embeds a fresh
 * Summary and adds paths, architecture and profile data. Flags reduces hook settings to
 * HandlerInputFlags, which GameInputRules.ToInputs turns into input capabilities. Injected
 * delegates supply the latest handler version and hub connectivity, so callers can swap them out.
 * File probes that fail fall back to "unknown" or zero instead of failing the request.
 */
using System.IO;
using System.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Game;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.Generic;
using Nucleus.Gaming.Platform.PCSpecs;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Maps a library entry to the contract types the site renders. The one place normalized
    /// handler flags become the protocol's vocabulary, so the website never interprets them.
    /// </summary>
    public sealed class GameDtoFactory
    {
        private readonly GameIconCache icons;
        private readonly System.Func<string, int?> latestVersion;
        private readonly System.Func<bool> hubOnline;

        public GameDtoFactory(GameIconCache icons, System.Func<string, int?> latestVersion, System.Func<bool> hubOnline = null)
        {
            this.icons = icons;
            this.latestVersion = latestVersion;
            // When no connectivity delegate is passed, Hub.Connected is read on every Summary call
            // rather than captured once here.
            this.hubOnline = hubOnline ?? (() => Hub.Connected);
        }

        /// <summary>The card's update banner, which is never shown while offline.</summary>
        internal static bool ShowsUpdate(bool updateAvailable, bool checkUpdate, bool hubOnline)
        {
            // All three must hold: an available update with checking enabled still yields false
            // while the hub is offline.
            return updateAvailable && checkUpdate && hubOnline;
        }

        /// <summary>
        /// Collapses the handler's hook booleans into the flags <see cref="GameInputRules"/> reads,
        /// absent hook flags meaning "off" rather than failing the request.
        /// </summary>
        public static HandlerInputFlags Flags(GenericGameInfo game)
        {
            // A missing Hook or ProtoInput block reads as all false. SDL2 and SDL3 share the
            // single Sdl2Enabled flag, so a handler with only SDL3Enabled still counts as
            // SDL-capable.
            return new HandlerInputFlags
            {
                XInputEnabled = game.Hook?.XInputEnabled ?? false,
                XInputReroute = game.Hook?.XInputReroute ?? false,
                DInputEnabled = game.Hook?.DInputEnabled ?? false,
                Sdl2Enabled = (game.Hook?.SDL2Enabled ?? false) || game.Hook?.SDL3Enabled == true,
                ProtoXinputHook = game.ProtoInput?.XinputHook ?? false,
                ProtoDinputDeviceHook = game.ProtoInput?.DinputDeviceHook ?? false,
                SupportsKeyboard = game.SupportsKeyboard,
                SupportsMultipleKeyboardsAndMice = game.SupportsMultipleKeyboardsAndMice
            };
        }

        public GameSummary Summary(UserGameInfo entry)
        {
            GenericGameInfo game = entry.Game;
            GameMetaInfo meta = game.MetaInfo;
            string cover = GameAssetFiles.FindCover(game.GUID);
            // The first screenshot, if any, doubles as the hero image; with no screenshots it
            // stays null and HeroUrl is null.
            string hero = GameAssetFiles.FindScreenshots(game.GUID).FirstOrDefault();

            // Name falls back to the GUID when missing. A blank handler id becomes null, and a
            // negative or missing handler version becomes null, so zero is still reported.
            // ExecutableFound touches the disk on every call.
            return new GameSummary
            {
                Id = game.GUID,
                Name = game.GameName ?? game.GUID,
                HandlerId = string.IsNullOrWhiteSpace(game.Hub?.Handler?.Id) ? null : game.Hub.Handler.Id,
                HandlerVersion = game.Hub?.Handler?.Version >= 0 ? game.Hub.Handler.Version : (int?)null,
                MaxPlayers = game.MaxPlayers,
                Inputs = GameInputRules.ToInputs(Flags(game)),

                Favorite = meta.Favorite,
                UpdateAvailable = ShowsUpdate(game.UpdateAvailable, meta.CheckUpdate, hubOnline()),
                LatestHandlerVersion = latestVersion(game.GUID),

                HeroUrl = hero == null ? null : NucleusPaths.AssetUrl(hero),
                IconUrl = icons.GetUrl(game.GUID, entry.ExePath, meta.IconPath),
                CoverUrl = cover == null ? null : NucleusPaths.AssetUrl(cover),

                PlaytimeSeconds = PlaytimeParser.ParseSeconds(meta.TotalPlayTimeRaw),
                LastPlayedAt = PlaytimeParser.ParseLastPlayed(meta.LastPlayedAtRaw, null),
                FirstLaunch = meta.FirstLaunch,
                ExecutableFound = !string.IsNullOrEmpty(entry.ExePath) && File.Exists(entry.ExePath)
            };
        }

        public GameDetails Details(UserGameInfo entry)
        {
            GenericGameInfo game = entry.Game;
            GameMetaInfo meta = game.MetaInfo;
            // Profiles count as enabled only when neither the global setting nor this game's own
            // metadata disables them.
            bool profilesEnabled = !Nucleus.Gaming.App.Settings.App_Misc.DisableGameProfiles && !meta.DisableProfiles;

            // Summary is rebuilt here, so cover, screenshots and icon are probed again. Screenshot
            // paths that AssetUrl maps to null are dropped. HasOptions is true when either options
            // or custom steps has an entry. ShowNotesFirst needs a first launch, forced notes not
            // disabled and a non-empty description.
            return new GameDetails
            {
                Summary = Summary(entry),
                Notes = string.IsNullOrEmpty(game.Description) ? null : game.Description,
                ScreenshotUrls = GameAssetFiles.FindScreenshots(game.GUID)
                    .Select(NucleusPaths.AssetUrl).Where(url => url != null).ToList(),

                ExecutablePath = entry.ExePath ?? "",
                Architecture = Architecture(entry.ExePath),
                HandlerFile = game.JsFileName ?? "",
                Maintainer = string.IsNullOrWhiteSpace(game.Hub?.Maintainer?.Name) ? null : game.Hub.Maintainer.Name,
                SteamId = string.IsNullOrWhiteSpace(game.SteamID) ? null : game.SteamID,
                ContentFolder = Path.Combine(GameManager.Instance.GetAppContentPath(), game.GUID),

                ProfilesEnabled = profilesEnabled,
                ProfileCount = CountProfiles(game.GUID),
                HasOptions = (game.Options?.Count ?? 0) > 0 || (game.CustomSteps?.Count ?? 0) > 0,
                ShowNotesFirst = meta.FirstLaunch
                    && !Nucleus.Gaming.App.Settings.App_Misc.DisableForcedNote
                    && (game.Description?.Length ?? 0) > 0
            };
        }

        private static string Architecture(string exePath)
        {
            // A missing path or file short-circuits to "unknown" before the architecture probe
            // runs.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return "unknown";
            try
            {
                bool? is64 = MachineSpecs.GetMachineArch(exePath);
                // A null answer from GetMachineArch, like an exception, also gives "unknown".
                return is64 == true ? "x64"
                    : is64 == false ? "x86"
                    : "unknown";
            }
            catch (System.Exception)
            {
                return "unknown";
            }
        }

        private static int CountProfiles(string gameId)
        {
            try
            {
                string folder = Path.Combine(NucleusPaths.GameProfiles, gameId);
                // Only files matching Profile*.json in the game's own folder are counted; a
                // missing folder or any IO error gives 0.
                return Directory.Exists(folder) ? Directory.GetFiles(folder, "Profile*.json").Length : 0;
            }
            catch (System.Exception)
            {
                return 0;
            }
        }
    }
}
