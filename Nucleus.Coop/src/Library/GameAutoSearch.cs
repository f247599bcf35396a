using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Coop.Search;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// The bridge's view of the host's folder search.
    ///
    /// It forwards to the host's <see cref="GameExecutableSearch"/> and
    /// <see cref="GameSearchDirectories"/> rather than copying them, and maps
    /// the host's results to candidates carrying the game's id and whether
    /// the game is already in the library.
    /// </summary>
    public sealed class GameAutoSearch
    {
        private readonly GameSearchDirectories folders;

        /// <remarks>
        /// Defaults to the host's own search folders.
        /// </remarks>
        public GameAutoSearch(GameSearchDirectories folders = null)
        {
            // Without an argument, the host's own search folders are used.
            this.folders = folders ?? new GameSearchDirectories();
        }

        /// <summary>
        /// The Search tab's toggle, bound to the host's setting.
        /// </summary>
        public bool? Enabled
        {
            // The host setting is read and written directly, and null passes through unchanged.
            get { return App_Misc.AutoSearchGame; }
            set { App_Misc.AutoSearchGame = value; }
        }

        /// <summary>
        /// Every configured folder, existing or not.
        /// </summary>
        public IReadOnlyList<string> Folders => folders.All;

        /// <summary>
        /// The configured folders that exist - the ones a search looks in.
        /// </summary>
        public IReadOnlyList<string> ExistingFolders => folders.Existing;

        /// <summary>Adds an existing folder to the roster.</summary>
        public bool AddFolder(string folder)
        {
            // A blank or missing folder throws rather than returning false. False comes only from
            // Add itself.
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
            {
                throw new System.IO.DirectoryNotFoundException(folder);
            }

            return folders.Add(folder);
        }

        /// <summary>
        /// Removes a folder from the roster.
        /// </summary>
        public bool RemoveFolder(string folder)
        {
            return folders.Remove(folder);
        }

        /// <summary>
        /// Searches the folders for installed copies of the handlers'
        /// executables and maps the results to candidates.
        ///
        /// The folders are <see cref="ExistingFolders"/> unless
        /// <paramref name="roots"/> is given. A candidate is marked
        /// <c>InLibrary</c> when its executable path or its game id appears
        /// in <paramref name="library"/>.
        /// </summary>
        public Task<List<AutoSearchCandidate>> SearchAsync(
            IReadOnlyCollection<GenericGameInfo> handlers,
            IReadOnlyCollection<(string game, string path)> library,
            IProgress<GameSearchProgress> progress, CancellationToken cancellationToken,
            IReadOnlyList<string> roots = null)
        {
            // Only a null roots falls back to ExistingFolders. An empty list is used as given.
            var searchRoots = roots ?? folders.Existing;
            // The search runs on a pool thread. With the token already cancelled, Task.Run never
            // starts it.
            return Task.Run(() => ToCandidates(
                GameExecutableSearch.Search(handlers, searchRoots, progress, cancellationToken, false), library), cancellationToken);
        }

        /// <summary>
        /// One game's candidate, searched in <see cref="ExistingFolders"/>.
        ///
        /// Null when nothing was found.
        /// </summary>
        public Task<AutoSearchCandidate> FindAsync(GenericGameInfo handler,
            IProgress<GameSearchProgress> progress, CancellationToken cancellationToken)
        {
            // Existing is read on the caller's thread, before the work is queued.
            var searchRoots = folders.Existing;
            return Task.Run(() =>
            {
                // No library rows: InLibrary is left to the caller.
                var candidates = ToCandidates(GameExecutableSearch.Search(new[] { handler }, searchRoots, progress, cancellationToken, true),
                    Array.Empty<(string game, string path)>());
                // The candidates are sorted, so this is the first by game name, then by executable
                // path.
                return candidates.FirstOrDefault();
            }, cancellationToken);
        }

        /// <summary>
        /// The host's results, deduplicated by game and executable, mapped and
        /// sorted by game name, then by executable path.
        /// </summary>
        internal static List<AutoSearchCandidate> ToCandidates(
            IEnumerable<GameSearchResult> results, IReadOnlyCollection<(string game, string path)> library)
        {
            // Blank paths and ids are left out, so a library row with an empty field marks no
            // candidate.
            var inLibraryPaths = new HashSet<string>(
                library.Select(l => l.path).Where(p => !string.IsNullOrEmpty(p)), StringComparer.OrdinalIgnoreCase);
            var inLibraryGames = new HashSet<string>(
                library.Select(l => l.game).Where(id => !string.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);

            return results
                .Where(r => r.Game?.GUID != null)
                .GroupBy(r => (game: r.Game.GUID.ToLowerInvariant(), path: r.ExecutablePath.ToLowerInvariant()))
                .Select(g => g.First())
                .Select(r => new AutoSearchCandidate
                {
                    GameId = r.Game.GUID,
                    GameName = r.Game.GameName ?? r.Game.GUID,
                    HandlerFile = r.Game.JsFileName ?? "",
                    ExecutablePath = r.ExecutablePath,
                    InstallFolder = r.InstallDirectory ?? "",
                    InLibrary = inLibraryPaths.Contains(r.ExecutablePath) || inLibraryGames.Contains(r.Game.GUID)
                })
                .OrderBy(c => c.GameName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// The strings start empty rather than null.
    /// </summary>
    public sealed class AutoSearchCandidate
    {
        public string GameId { get; set; } = "";
        public string GameName { get; set; } = "";
        public string HandlerFile { get; set; } = "";

        /// <remarks>
        /// The executable, not the install folder.
        /// </remarks>
        public string ExecutablePath { get; set; } = "";

        /// <summary>The folder the executable was found in.</summary>
        public string InstallFolder { get; set; } = "";

        /// <summary>
        /// Whether the game is already in the library, by executable path or
        /// by game id.
        /// </summary>
        public bool InLibrary { get; set; }
    }
}
