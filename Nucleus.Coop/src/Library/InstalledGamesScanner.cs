/*
 * Collects the games installed on this machine from Steam and Epic into one list sorted by display
 * name. Scan finds Steam's folder in the registry, and ScanSteam reads libraryfolders.vdf through
 * SteamLibraries to learn every library. It then parses each appmanifest_*.acf with Vdf in
 * ParseSteamManifest. ScanEpic reads the Epic launcher's *.item JSON manifests through
 * ParseEpicManifest. Each parser returns null for an entry it rejects, and each scanner drops
 * those entries, drops any whose install folder is absent, and keeps one game per store id.
 * Exceptions from a single manifest are logged and skipped, so the rest of that store's results
 * survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Finds the games that exist on this machine: Steam first, then Epic.
    /// </summary>
    public static class InstalledGamesScanner
    {
        /// <summary>
        /// App id 228980: Steamworks Common Redistributables. It holds no game, so it is never
        /// offered as one.
        /// </summary>
        private static readonly HashSet<string> IgnoredSteamApps = new HashSet<string> { "228980" };

        /// <summary>
        /// Duplicates are removed only within one store, so a game owned on both Steam and Epic
        /// shows up twice, once per store.
        /// </summary>
        public static List<InstalledGame> Scan()
        {
            List<InstalledGame> found = new List<InstalledGame>();

            // Each store is scanned independently. A failed or unreadable store must not hide games
            // from the other one, and it is logged all the same.
            try
            {
                // SteamPath returns null when Steam isn't installed, and ScanSteam then returns an
                // empty list rather than throwing.
                found.AddRange(ScanSteam(SteamPath()));
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("Steam library scan failed", ex);
            }

            try
            {
                // This is the machine-wide application data folder, not the user's, so the Epic
                // manifests are the same for every account.
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string manifests = Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
                found.AddRange(ScanEpic(manifests));
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("Epic library scan failed", ex);
            }

            // OrderBy is a stable sort, so games with equal names keep their Steam-before-Epic
            // order from the list above.
            return found.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Where Steam is installed, from the key the Steam client itself writes. Null when there
        /// is no Steam.
        /// </summary>
        public static string SteamPath()
        {
            // The key is read from the current user's hive; OpenSubKey returns null when it is
            // absent, which makes path null below.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                string path = key == null ? null : key.GetValue("SteamPath") as string;
                // The registry value uses forward slashes, so "c:/program files (x86)/steam"
                // becomes "c:\program files (x86)\steam".
                return string.IsNullOrWhiteSpace(path) ? null : path.Replace('/', '\\');
            }
        }

        /// <summary>
        /// Every library folder Steam is told about: the one it is installed in plus every extra
        /// library. This is how games on another drive are found.
        /// </summary>
        public static List<string> SteamLibraries(string steamPath, string libraryFoldersVdf)
        {
            List<string> libraries = new List<string>();
            // The Steam folder is added first, so it survives de-duplication in first place and
            // its games win over copies found in other libraries.
            libraries.Add(steamPath);

            if (libraryFoldersVdf != null)
            {
                Vdf.Node root = Vdf.Parse(libraryFoldersVdf);
                Vdf.Node folders = root["libraryfolders"] ?? root["LibraryFolders"];
                if (folders != null)
                {
                    foreach (KeyValuePair<string, Vdf.Node> entry in folders.Children)
                    {
                        // Only numbered entries are libraries. The other entries in the same object
                        // are metadata about them, not libraries themselves.
                        string path = entry.Value.Value ?? entry.Value.Get("path");
                        int index;
                        // A key such as "1" parses as a number and is kept; a key such as "label"
                        // does not parse and is skipped even if it has a path.
                        if (!string.IsNullOrWhiteSpace(path) && int.TryParse(entry.Key, out index))
                        {
                            libraries.Add(path.Replace('/', '\\'));
                        }
                    }
                }
            }

            List<string> distinct = new List<string>();
            foreach (string library in libraries)
            {
                // The trailing backslash is trimmed and the comparison ignores case, so
                // "D:\Games\" and "d:\games" count as one library, and the first spelling is kept.
                string normalized = library.TrimEnd('\\');
                bool seen = false;
                foreach (string existing in distinct)
                {
                    if (string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        seen = true;
                        break;
                    }
                }
                if (!seen)
                {
                    distinct.Add(normalized);
                }
            }
            return distinct;
        }

        public static List<InstalledGame> ScanSteam(string steamPath)
        {
            List<InstalledGame> games = new List<InstalledGame>();
            // A null or missing Steam folder gives an empty list.
            if (steamPath == null || !Directory.Exists(steamPath))
            {
                return games;
            }

            string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            // Without libraryfolders.vdf, only the Steam folder itself is searched.
            string vdfText = File.Exists(vdf) ? File.ReadAllText(vdf) : null;

            // A game listed by more than one library is offered once, keyed on the store id.
            foreach (string library in SteamLibraries(steamPath, vdfText))
            {
                string steamapps = Path.Combine(library, "steamapps");
                if (!Directory.Exists(steamapps))
                {
                    continue;
                }

                // Errors from enumerating this folder aren't caught here; they reach the catch in
                // Scan and end the whole Steam scan.
                foreach (string manifest in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
                {
                    try
                    {
                        InstalledGame game = ParseSteamManifest(File.ReadAllText(manifest), steamapps);
                        // A manifest whose game folder no longer exists on disk is dropped.
                        if (game == null || !Directory.Exists(game.InstallFolder))
                        {
                            continue;
                        }

                        bool seen = false;
                        foreach (InstalledGame existing in games)
                        {
                            // The comparison is ordinal and case-sensitive, and because libraries
                            // are visited in SteamLibraries order, the first library that lists an
                            // app id supplies its install folder.
                            if (existing.StoreId == game.StoreId)
                            {
                                seen = true;
                                break;
                            }
                        }
                        if (!seen)
                        {
                            games.Add(game);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only this manifest is lost; the loop carries on with the next file.
                        ServiceLog.Warn("Steam manifest " + manifest + " could not be read", ex);
                    }
                }
            }

            return games;
        }

        public static InstalledGame ParseSteamManifest(string acf, string steamappsFolder)
        {
            // The "AppState" lookup ignores case; if it is missing, every field below is null and
            // the method returns null.
            Vdf.Node app = Vdf.Parse(acf)["AppState"];
            string appId = app == null ? null : app.Get("appid");
            string name = app == null ? null : app.Get("name");
            string installDir = app == null ? null : app.Get("installdir");

            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(installDir))
            {
                return null;
            }
            if (IgnoredSteamApps.Contains(appId))
            {
                return null;
            }

            InstalledGame game = new InstalledGame();
            game.Store = GameStore.Steam;
            game.StoreId = appId;
            game.Name = string.IsNullOrWhiteSpace(name) ? installDir : name;
            // The game lives under the library's steamapps\common folder, so library "D:\Games"
            // with installdir "Foo" gives "D:\Games\steamapps\common\Foo".
            game.InstallFolder = Path.Combine(steamappsFolder, "common", installDir);
            return game;
        }

        public static List<InstalledGame> ScanEpic(string manifestsFolder)
        {
            List<InstalledGame> games = new List<InstalledGame>();
            // A missing manifests folder, meaning Epic isn't installed, gives an empty list.
            if (!Directory.Exists(manifestsFolder))
            {
                return games;
            }

            foreach (string file in Directory.EnumerateFiles(manifestsFolder, "*.item"))
            {
                try
                {
                    // Each .item file is a JSON object; malformed JSON makes JToken.Parse throw,
                    // which the catch below logs before moving on.
                    InstalledGame game = ParseEpicManifest(File.ReadAllText(file));
                    if (game == null || !Directory.Exists(game.InstallFolder))
                    {
                        continue;
                    }

                    bool seen = false;
                    foreach (InstalledGame existing in games)
                    {
                        if (existing.StoreId == game.StoreId)
                        {
                            seen = true;
                            break;
                        }
                    }
                    if (!seen)
                    {
                        games.Add(game);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn("Epic manifest " + file + " could not be read", ex);
                }
            }

            return games;
        }

        public static InstalledGame ParseEpicManifest(string json)
        {
            // Valid JSON that is not an object, such as an array, yields null here and the file is
            // rejected.
            Newtonsoft.Json.Linq.JObject manifest = Newtonsoft.Json.Linq.JToken.Parse(json) as Newtonsoft.Json.Linq.JObject;
            if (manifest == null)
            {
                return null;
            }

            string appName = (string)manifest["AppName"];
            string installLocation = (string)manifest["InstallLocation"];
            // A missing flag reads as false; an install that Epic marks incomplete is not offered.
            bool incomplete = ((bool?)manifest["bIsIncompleteInstall"]).GetValueOrDefault();

            if (string.IsNullOrWhiteSpace(appName) || string.IsNullOrWhiteSpace(installLocation) || incomplete)
            {
                return null;
            }

            string displayName = (string)manifest["DisplayName"];
            InstalledGame game = new InstalledGame();
            game.Store = GameStore.Epic;
            game.StoreId = appName;
            // The display name falls back to the app name, just as the Steam name falls back to
            // installdir.
            game.Name = string.IsNullOrWhiteSpace(displayName) ? appName : displayName;
            game.InstallFolder = installLocation.Replace('/', '\\');
            return game;
        }
    }
}
