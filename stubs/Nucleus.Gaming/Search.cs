// Stand-in for the game engine's search for installed games (namespace
// Nucleus.Gaming.Coop.Search): the folders the user searches (GameSearchDirectories, kept in the
// settings file and shared by every instance) and the scan of those folders for the executables
// the handlers name (GameExecutableSearch).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Nucleus.Gaming.Coop.Search
{
    /// <summary>The folders searched for games, kept in the settings file.</summary>
    public class GameSearchDirectories
    {
        private const string Section = "SearchPaths";

        private static readonly object Gate = new object();

        /// <summary>Every folder, existing or not.</summary>
        public IReadOnlyList<string> All => SettingsFile.List(Section).Where(f => f != null).ToList();

        /// <summary>The folders that exist.</summary>
        public IReadOnlyList<string> Existing => All.Where(Directory.Exists).ToList();

        /// <summary>Adds a folder; false when it is already there.</summary>
        public bool Add(string folder)
        {
            lock (Gate)
            {
                List<string> folders = All.ToList();
                if (folders.Any(f => SameFolder(f, folder)))
                {
                    return false;
                }

                folders.Add(folder);
                SettingsFile.SetList(Section, folders);
                return true;
            }
        }

        /// <summary>Removes a folder; false when it was not there.</summary>
        public bool Remove(string folder)
        {
            lock (Gate)
            {
                List<string> folders = All.ToList();
                if (folders.RemoveAll(f => SameFolder(f, folder)) == 0)
                {
                    return false;
                }

                SettingsFile.SetList(Section, folders);
                return true;
            }
        }

        private static bool SameFolder(string a, string b)
        {
            return string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>An executable a handler names, found on disk.</summary>
    public class GameSearchResult
    {
        public GenericGameInfo Game { get; set; }
        public string ExecutablePath { get; set; }
        public string InstallDirectory { get; set; }
    }

    /// <summary>How far a search got.</summary>
    public class GameSearchProgress
    {
        public int Percent { get; set; }
        public string CurrentFolder { get; set; }
        public int Found { get; set; }
    }

    public static class GameExecutableSearch
    {
        /// <summary>
        /// The files below the roots whose name is an executable name of a handler. Folders that
        /// cannot be read are skipped; with <paramref name="firstOnly"/> the search stops at the
        /// first file found.
        /// </summary>
        public static IEnumerable<GameSearchResult> Search(IEnumerable<GenericGameInfo> handlers, IReadOnlyList<string> roots,
            IProgress<GameSearchProgress> progress, CancellationToken cancellationToken, bool firstOnly)
        {
            var byName = new Dictionary<string, List<GenericGameInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (GenericGameInfo handler in handlers)
            {
                IEnumerable<string> names = (handler.ExecutableNames ?? new string[0]).Concat(new[] { handler.ExecutableName });
                foreach (string name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!byName.TryGetValue(name, out var list))
                    {
                        byName[name] = list = new List<GenericGameInfo>();
                    }

                    list.Add(handler);
                }
            }

            int found = 0;
            for (int r = 0; r < roots.Count; r++)
            {
                var pending = new Stack<string>();
                pending.Push(roots[r]);
                while (pending.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string folder = pending.Pop();
                    progress?.Report(new GameSearchProgress { Percent = r * 100 / roots.Count, CurrentFolder = folder, Found = found });

                    string[] files;
                    try
                    {
                        files = Directory.GetFiles(folder);
                        foreach (string sub in Directory.GetDirectories(folder))
                        {
                            pending.Push(sub);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        continue;
                    }

                    foreach (string file in files)
                    {
                        if (!byName.TryGetValue(Path.GetFileName(file), out var matching))
                        {
                            continue;
                        }

                        foreach (GenericGameInfo game in matching)
                        {
                            found++;
                            yield return new GameSearchResult { Game = game, ExecutablePath = file, InstallDirectory = folder };
                            if (firstOnly)
                            {
                                yield break;
                            }
                        }
                    }
                }
            }
        }
    }
}
