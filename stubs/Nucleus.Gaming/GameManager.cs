// Stand-in for the game engine's catalogue: the installed handlers (Games, GameInfos,
// HandlerInfos), read from the *.js scripts of the handlers folder (see HandlerScripts), the
// user's library (User, read from userprofile.json, which the program writes, and the stand-in too
// when a game's user preferences change) and the folders
// they live in. The matching of an executable is by file name, with the files a handler
// requires or excludes beside it (RequiredFiles, ExcludedFiles).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Nucleus.Gaming.Coop;

namespace Nucleus.Gaming
{
    public class GameManager
    {
        /// <summary>The catalogue the program created at start.</summary>
        public static GameManager Instance { get; private set; }

        /// <summary>Loads the catalogue from the data folder: the user's library, when its file
        /// exists, and every handler script, each library entry bound to its handler.</summary>
        public GameManager()
        {
            Instance = this;
            string library = GetUserProfilePath();
            if (File.Exists(library))
            {
                User = JsonConvert.DeserializeObject<UserProfile>(File.ReadAllText(library)) ?? new UserProfile();
            }

            Directory.CreateDirectory(GetJsScriptsPath());
            Apply(ScanHandlerFiles(true));
        }

        /// <summary>The loaded handlers by GUID; GUIDs are matched in any case.</summary>
        public Dictionary<string, GenericGameInfo> Games { get; } = new Dictionary<string, GenericGameInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The game records by GUID, kept beside <see cref="Games"/>.</summary>
        public Dictionary<string, GenericGameInfo> GameInfos { get; } = new Dictionary<string, GenericGameInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One record per handler file, valid or not.</summary>
        public List<HandlerInfo> HandlerInfos { get; } = new List<HandlerInfo>();

        /// <summary>The user's game library.</summary>
        public UserProfile User { get; set; } = new UserProfile();

        /// <summary>Raised when applying a scan changed the catalogue.</summary>
        public event Action<HandlerChanges> HandlersChanged;

        /// <summary>The folder of handler scripts.</summary>
        public string GetJsScriptsPath() => Path.Combine(Globals.DataFolder, "handlers");

        /// <summary>The library file.</summary>
        public string GetUserProfilePath() => Path.Combine(Globals.DataFolder, "userprofile.json");

        /// <summary>Writes the library file.</summary>
        public void SaveUserProfile()
        {
            File.WriteAllText(GetUserProfilePath(), JsonConvert.SerializeObject(User, Formatting.Indented));
        }

        /// <summary>The root of the per-game content folders.</summary>
        public string GetAppContentPath() => Path.Combine(Globals.DataFolder, "content");

        /// <summary>Reads the handler folder: every script when <paramref name="force"/> is set,
        /// else the scripts new or changed since they were last applied, and the ones gone.
        /// Changes nothing until the scan is applied.</summary>
        public HandlerScan ScanHandlerFiles(bool force)
        {
            var scan = new HandlerScan();
            string folder = GetJsScriptsPath();
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.js") : new string[0];
            lock (HandlerInfos)
            {
                foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    HandlerInfo known = Record(Path.GetFileName(file));
                    if (force || known == null || known.Source != File.ReadAllText(file))
                    {
                        scan.Parsed.Add(HandlerScripts.Read(file));
                    }
                }

                scan.Missing.AddRange(HandlerInfos.Select(h => h.FileName)
                    .Where(name => !files.Any(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))));
            }

            return scan;
        }

        /// <summary>Applies a scan to the catalogue and the library, and raises
        /// <see cref="HandlersChanged"/> when anything changed.</summary>
        public HandlerChanges ApplyHandlerScan(HandlerScan scan)
        {
            HandlerChanges changes = Apply(scan);
            if (changes.Any)
            {
                HandlersChanged?.Invoke(changes);
            }

            return changes;
        }

        /// <summary>Reads the script <c>&lt;title&gt;.js</c> of the handler folder and registers
        /// it; null when it gives no definition. The caller reports the change.</summary>
        public GenericGameInfo AddScript(string title, bool[] flags)
        {
            var scan = new HandlerScan();
            scan.Parsed.Add(HandlerScripts.Read(Path.Combine(GetJsScriptsPath(), title + ".js")));
            Apply(scan);
            return scan.Parsed[0].IsValid ? scan.Parsed[0].GenericGameInfo : null;
        }

        /// <summary>The handlers that take an executable, by its file name, and those that name it
        /// but refuse its folder: a required file missing or an excluded file there.</summary>
        public ExecutableMatch MatchExecutable(string exePath)
        {
            var match = new ExecutableMatch();
            string fileName = Path.GetFileName(exePath);
            string folder = Path.GetDirectoryName(exePath) ?? "";
            foreach (GenericGameInfo game in Games.Values)
            {
                IEnumerable<string> names = (game.ExecutableNames ?? new string[0]).Concat(new[] { game.ExecutableName });
                if (!names.Any(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var refusal = new ContextMismatch { Game = game };
                refusal.Missing.AddRange((game.RequiredFiles ?? new string[0]).Where(f => !Exists(folder, f)));
                refusal.Forbidden.AddRange((game.ExcludedFiles ?? new string[0]).Where(f => Exists(folder, f)));
                if (refusal.Missing.Count > 0 || refusal.Forbidden.Count > 0)
                {
                    match.Rejected.Add(refusal);
                }
                else
                {
                    match.Matches.Add(game);
                }
            }

            return match;
        }

        /// <summary>Where the game's store installed it, or null when unknown.</summary>
        public string AutoSearchGameInstallPath(GenericGameInfo game)
        {
            return null;
        }

        /// <summary>Brings the catalogue and the library in line with a scan: gone files first,
        /// then each file read. A file that now fails keeps its previous definition in use.</summary>
        private HandlerChanges Apply(HandlerScan scan)
        {
            var changes = new HandlerChanges();
            lock (HandlerInfos)
            {
                foreach (string name in scan.Missing)
                {
                    HandlerInfo gone = Record(name);
                    HandlerInfos.Remove(gone);
                    Unload(gone?.GenericGameInfo, changes);
                    changes.Removed.Add(gone);
                }

                foreach (HandlerInfo read in scan.Parsed)
                {
                    HandlerInfo previous = Record(read.FileName);
                    GenericGameInfo old = previous?.GenericGameInfo;
                    GenericGameInfo game = read.GenericGameInfo;
                    // A record whose file is gone does not hold its GUID.
                    if (game != null && Games.TryGetValue(game.GUID, out GenericGameInfo other)
                        && !string.Equals(other.JsFileName, read.FileName, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(GetJsScriptsPath(), other.JsFileName)))
                    {
                        read.IsValid = false;
                        read.GenericGameInfo = game = null;
                        read.Error = read.ErrorDetails = "The GUID " + read.GUID + " is already used by " + other.JsFileName + ".";
                    }

                    HandlerInfos.Remove(previous);
                    HandlerInfos.Add(read);
                    if (game == null)
                    {
                        read.GenericGameInfo = old;
                        changes.Invalid.Add(read);
                        continue;
                    }

                    if (old != null && !string.Equals(old.GUID, game.GUID, StringComparison.OrdinalIgnoreCase))
                    {
                        Unload(old, changes);
                        old = null;
                    }

                    // The user's state of the game stays with it across reloads.
                    game.MetaInfo = old?.MetaInfo ?? game.MetaInfo;
                    // An update marker belongs to the version it was found for.
                    game.UpdateAvailable = old != null && old.UpdateAvailable && old.Hub.Handler.Version == game.Hub.Handler.Version;
                    Games[game.GUID] = game;
                    GameInfos[game.GUID] = game;
                    (previous == null ? changes.Added : previous.IsValid ? changes.Updated : changes.Fixed).Add(read);
                    changes.GameIds.Add(game.GUID);
                    foreach (UserGameInfo entry in User.Games.Where(g => string.Equals(g.GameGuid, game.GUID, StringComparison.OrdinalIgnoreCase)))
                    {
                        entry.Game = game;
                        // The user's preferences of the game are kept with its library entry.
                        game.MetaInfo = entry.MetaInfo = entry.MetaInfo ?? game.MetaInfo;
                        changes.Rebound.Add(entry);
                    }
                }
            }

            // An entry bound again in the same scan (a renamed file) is not an orphan.
            changes.Orphaned.RemoveAll(changes.Rebound.Contains);
            return changes;
        }

        /// <summary>Takes a definition out of the catalogue; its library entries become orphans.</summary>
        private void Unload(GenericGameInfo game, HandlerChanges changes)
        {
            if (game == null || !Games.TryGetValue(game.GUID, out GenericGameInfo loaded) || loaded != game)
            {
                return;
            }

            Games.Remove(game.GUID);
            GameInfos.Remove(game.GUID);
            changes.GameIds.Add(game.GUID);
            changes.Orphaned.AddRange(User.Games.Where(g => string.Equals(g.GameGuid, game.GUID, StringComparison.OrdinalIgnoreCase)));
        }

        private HandlerInfo Record(string fileName)
        {
            return HandlerInfos.FirstOrDefault(h => string.Equals(h.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Exists(string folder, string relativePath)
        {
            string path = Path.Combine(folder, relativePath);
            return File.Exists(path) || Directory.Exists(path);
        }
    }
}
