/*
 * Serves the library requests of bridge clients: listing games, adding an executable or pointing a
 * game at a new one, removing entries, scanning and searching folders, downloading artwork and
 * reloading handlers. Each request names a game by GUID, which Find resolves against the user's
 * library entries after duplicates by GUID are dropped. Mutating calls change the user games list
 * held by GameManager, save the user profile and then tell clients through core.Notifier. Adding a
 * game starts an update check and an artwork download as detached tasks. Artwork runs, whether
 * requested or in the background, share one semaphore, so only one runs at a time. Refusals are
 * BridgeExceptions carrying a kind, a localized message and usually a data object with a code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Handlers;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Lists and configures the games of the library.
    ///
    /// The DTOs are built by <see cref="GameDtoFactory"/>. Every UI calls back by GUID.
    /// </summary>
    public sealed class LibraryService : ILibraryService
    {
        private readonly NucleusCore core;
        private readonly GameDtoFactory dto;
        private readonly GameMenuActions menu;
        // Artwork downloads run one at a time.
        private readonly SemaphoreSlim artworkQueue = new SemaphoreSlim(1, 1);

        public LibraryService(NucleusCore core)
        {
            this.core = core;
            // core.Updates.LatestVersion is read once, here at construction, and handed to the
            // factory that builds every summary and detail DTO.
            dto = new GameDtoFactory(core.Icons, core.Updates.LatestVersion);
            // The menu actions get RemoveGame, so a removal started from a game's menu goes
            // through the same running-session check as Remove.
            menu = new GameMenuActions(core, RemoveGame);
        }

        /// <summary>
        /// <c>GameManager.Instance</c>, read only when the library is actually needed.
        /// </summary>
        private static GameManager Manager => GameManager.Instance;

        /// <summary>
        /// One summary per GUID: LibraryEntries skips entries without a handler and keeps only the
        /// first entry of each GUID.
        /// </summary>
        public List<GameSummary> List() => LibraryEntries().Select(dto.Summary).ToList();

        /// <summary>
        /// Find throws InvalidRequest for a missing id and NotFound for an unknown one, so Details
        /// only ever receives an existing entry.
        /// </summary>
        public GameDetails Get(GameRequest request) => dto.Details(Find(request?.GameId));

        public void SetFavorite(SetFavoriteRequest request)
        {
            var entry = Find(request?.GameId);

            if (entry.Game.MetaInfo.Favorite != request.Favorite)
                entry.Game.MetaInfo.Favorite = request.Favorite;

            // Clients are told even when the flag already had the requested value.
            core.Notifier.GamesChanged(entry.Game.GUID);
        }

        public GameMenu GetMenu(GameRequest request)
            => GameMenuBuilder.Build(GameMenuActions.CreateContext(Find(request?.GameId)));

        public Task RunMenuAction(RunMenuActionRequest request)
        {
            // The item id is checked before the game lookup, so a request missing both reports the
            // missing itemId.
            if (string.IsNullOrEmpty(request?.ItemId))
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "itemId is required.");

            return menu.RunAsync(Find(request.GameId), request.ItemId, request.Value);
        }

        public async Task<AddGameResult> AddGame(AddGameRequest request)
        {
            // CheckExecutable returns the absolute path and has already refused a missing file or
            // an exFAT drive, so the matching and the comparisons below see the normalized path.
            var path = CheckExecutable(request?.ExecutablePath);

            // The match holds the handlers that accept the file in Matches and, in Rejected, those
            // that refused it because of the files around it.
            var match = Manager.MatchExecutable(path);
            // A handler declaring several executables may produce several entries.
            var matches = match.Matches.GroupBy(g => g.GUID).Select(g => g.First()).ToList();

            GenericGameInfo game;
            // A handler id means the client already chose: it must be among the deduplicated
            // matches, compared case-insensitively, or RefusedBy explains why that handler refused
            // the file.
            if (!string.IsNullOrEmpty(request.HandlerGameId))
            {
                // The UI is answering the "those files belong to several games" picker.
                game = matches.FirstOrDefault(c => string.Equals(c.GUID, request.HandlerGameId, StringComparison.OrdinalIgnoreCase))
                    ?? throw RefusedBy(request.HandlerGameId, path, match);
            }
            else
            {
                // No accepting handler: NoHandler reports a context refusal if any handler
                // rejected the file, otherwise the plain no-handler error.
                if (matches.Count == 0)
                    throw NoHandler(path, match);

                // Several handlers accept the file: nothing is added, and the result lists the
                // candidates sorted by name, with Game left unset. For example two handlers
                // declaring the same game.exe give two candidates, and the client calls again with
                // HandlerGameId set to the chosen one.
                if (matches.Count > 1)
                    return new AddGameResult
                    {
                        Candidates = matches.OrderBy(c => c.GameName).Select(c =>
                            new HandlerCandidate { GameId = c.GUID, Name = c.GameName ?? c.GUID }).ToList()
                    };

                game = matches[0];
            }

            // Replaces any earlier entry for the same path or the same GUID.
            var entry = AddToLibrary(game, path);

            // The profile is saved before clients are notified and before the background work
            // starts.
            await core.UserProfile.SaveAsync();

            ServiceLog.Info($"added {game.GameName} ({game.GUID}): {path}");
            core.Notifier.GamesChanged(game.GUID);

            // Both run in the background, so an unreachable hub simply changes nothing.
            CheckUpdateInBackground(game.GUID);

            // Only handlers with a valid hub id get artwork; for the others nothing is started.
            DownloadArtworkInBackground(game.GUID);

            return new AddGameResult { Game = dto.Summary(entry) };
        }

        /// <summary>
        /// The executable matched no handler: the classical "no profile" refusal.
        /// When handlers rejected it because of its context, their refusal is
        /// reported instead.
        /// </summary>
        internal static BridgeException NoHandler(string path, ExecutableMatch match)
        {
            var fileName = Path.GetFileName(path);
            // A context refusal takes priority, because it tells the user which files to point at
            // instead.
            if (match.Rejected.Count > 0)
                return ContextRefusal(path, match.Rejected);

            // Clients get the code and file name as data, alongside the localized message.
            return new BridgeException(BridgeErrorKind.NotFound,
                                       I18n.T("host.library.errors.noHandler", new { fileName }),
                                       new { code = "noHandler", fileName });
        }

        /// <summary>
        /// The file named a game but the handler of that game refuses it, because
        /// the file does not match what the handler declared: either the handler
        /// is a different one, or the file must not be played with it.
        /// </summary>
        internal static BridgeException RefusedBy(string handlerGameId, string path, ExecutableMatch match)
        {
            // Only rejections by the chosen handler count. If it refused the file's context that
            // is reported; otherwise HandlerMismatch says the handler is unknown or names the
            // executables it declares.
            var mine = match.Rejected.Where(r => string.Equals(r.Game.GUID, handlerGameId, StringComparison.OrdinalIgnoreCase)).ToList();
            return mine.Count > 0 ? ContextRefusal(path, mine) : HandlerMismatch(handlerGameId, path);
        }

        /// <summary>
        /// The executable named a game but its handler refuses it because the file
        /// does not have what the handler declared: a different handler, or a build
        /// the handler excludes.
        /// </summary>
        private static BridgeException ContextRefusal(string path, IReadOnlyList<ContextMismatch> rejected)
        {
            var fileName = Path.GetFileName(path);
            // The message uses only the first rejection, and rejected must not be empty; both
            // callers here check the count first.
            var first = rejected[0];

            // Missing files win over forbidden ones. For example a handler needing "data.pak"
            // beside the executable gives contextMissing with files "data.pak".
            var message = first.Missing.Count > 0
                ? I18n.T("host.library.errors.contextMissing",
                    new { game = first.Game.GameName, files = string.Join(", ", first.Missing), fileName })
                : I18n.T("host.library.errors.contextExcluded",
                    new { game = first.Game.GameName, files = string.Join(", ", first.Forbidden), fileName });

            return new BridgeException(BridgeErrorKind.NotFound, message, ContextMismatchData(fileName, rejected));
        }

        /// <summary>
        /// The structured counterpart of <see cref="ContextRefusal"/>: what a client
        /// offers its user — the files to point at — and the handlers that produced
        /// the refusal, in match order.
        /// </summary>
        internal static ExecutableContextMismatch ContextMismatchData(string fileName, IReadOnlyList<ContextMismatch> rejected)
        {
            var first = rejected[0];
            // Null GUIDs, names and file names become empty strings; a handler's name falls back
            // to its GUID, then to "".
            return new ExecutableContextMismatch
            {
                Executable = fileName,
                GameId = first.Game.GUID ?? "",
                Missing = first.Missing.ToList(),
                Excluded = first.Forbidden.ToList(),
                Handlers = rejected.Select(r => new RejectedHandler
                {
                    GameId = r.Game.GUID ?? "",
                    Name = r.Game.GameName ?? r.Game.GUID ?? "",
                    File = r.Game.JsFileName ?? "",
                    Missing = r.Missing.ToList(),
                    Excluded = r.Forbidden.ToList()
                }).ToList()
            };
        }

        public void SetExecutable(SetExecutableRequest request)
        {
            // Find throws on a null request, so the next line only runs with a request, and an
            // unknown game is reported before a bad path.
            var entry = Find(request?.GameId);
            var path = CheckExecutable(request.ExecutablePath);

            var game = entry.Game;

            var match = Manager.MatchExecutable(path);
            // The new file must be accepted by this game's own handler, not merely by some
            // handler.
            if (!match.Matches.Any(c => string.Equals(c.GUID, game.GUID, StringComparison.OrdinalIgnoreCase)))
                throw RefusedBy(game.GUID, path, match);

            // The entry itself is excluded by reference, so pointing a game at the path it already
            // has is not a conflict.
            var duplicate = Manager.User.Games.FirstOrDefault(g =>
                !ReferenceEquals(g, entry)
                && string.Equals(g.ExePath, path, StringComparison.OrdinalIgnoreCase));

            if (duplicate is not null)
                throw new BridgeException(BridgeErrorKind.Conflict,
                                          I18n.T("host.library.errors.alreadyInLibrary", new { game = duplicate.Game?.GameName ?? duplicate.GameGuid }),
                                          new { code = "alreadyInLibrary", gameId = duplicate.GameGuid });

            // Pointing at a different build changes what the game is, so the cached
            // icon and the executable name of a multi-build handler go with it.
            entry.ExePath = path;
            // Clearing the icon makes it be derived again from the new executable.
            entry.Icon = null;

            // A handler that lists several executable names gets the chosen build's file name as
            // its ExecutableName.
            if (game.ExecutableNames is not null)
                game.ExecutableName = Path.GetFileName(path);

            core.UserProfile.SaveAsync();
            ServiceLog.Info($"{game.GameName} ({game.GUID}) now points at {path}");
            core.Notifier.GamesChanged(game.GUID);
        }

        /// <summary>
        /// Find checks the game exists, and RemoveGame then receives the GUID as stored in the
        /// handler.
        /// </summary>
        public void Remove(GameRequest request) => RemoveGame(Find(request?.GameId).Game.GUID);

        /// <summary>
        /// The scan runs on the thread pool so the request thread is not blocked.
        /// </summary>
        public Task<List<InstalledGame>> ScanInstalledGames()
            => Task.Run(InstalledGamesScanner.Scan);

        public Task<string> FindExecutable(FindExecutableRequest request)
        {
            // Spaces and surrounding quotes are trimmed, so a pasted "\"C:\\Games\"" becomes
            // C:\Games.
            var folder = request?.Folder?.Trim().Trim('"') ?? "";
            var name = request?.ExecutableName?.Trim() ?? "";

            // Both values are required after trimming; whitespace alone counts as empty.
            if (folder.Length == 0 || name.Length == 0)
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "folder and executableName are required.");

            // A game's executable is a file name, not a pattern: "*.exe" here would
            // match several files.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '*', '?' }) >= 0)
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "executableName must be a file name, for example \"game.exe\".");

            // Checked before the search starts, so a wrong folder is reported at once as NotFound.
            if (!Directory.Exists(folder))
                throw new BridgeException(BridgeErrorKind.NotFound,
                                          I18n.T("host.errors.folderNotFound"),
                                          new { folder });

            // No cancellation token is passed, so the search runs until it finishes.
            return Task.Run(() => ExecutableFinder.Find(folder, name, CancellationToken.None));
        }

        public async Task<FolderSearchResult> SearchGames(SearchGamesRequest request, CancellationToken cancellationToken)
        {
            var searchId = request?.SearchId?.Trim() ?? "";
            // The trimmed id must be non-empty and no longer than FolderSearch.MaxSearchIdLength.
            if (searchId.Length == 0 || searchId.Length > FolderSearch.MaxSearchIdLength)
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "searchId is required (64 characters at most).");

            GenericGameInfo? game = null;
            // An empty GameId searches with every handler; a GameId that names no loaded handler
            // is refused as handlerNotFound.
            if (!string.IsNullOrEmpty(request?.GameId) && !Manager.Games.TryGetValue(request!.GameId!, out game))
                throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.library.errors.handlerNotFound"),
                    new { code = "handlerNotFound", gameId = request.GameId });

            // Null handler values are skipped when every handler is searched.
            var handlers = game is not null
                ? new List<GenericGameInfo> { game }
                : Manager.Games.Values.Where(g => g is not null).ToList();

            // Each library entry is passed as its GUID and executable path, together with the
            // handlers.
            var linked = Manager.User.Games
                .Where(g => g is not null)
                .Select(g => (g.GameGuid, g.ExePath))
                .ToList();

            ServiceLog.Info($"game folder search {searchId}: {handlers.Count} handler(s), {core.AutoSearch.ExistingFolders.Count} folder(s)");

            // The search id, event sink and token are passed through, so its progress and
            // cancellation follow this request.
            var result = await FolderSearch.RunAsync(core.AutoSearch, core.Events, searchId,
                handlers, linked, game, cancellationToken);

            ServiceLog.Info($"game folder search {searchId}: {result.Candidates.Count} executable(s) found");

            return result;
        }

        public async Task DownloadArtwork(DownloadArtworkRequest request, CancellationToken cancellationToken)
        {
            List<(string gameId, string handlerId)> targets;

            // A named game must have a handler with a valid hub id, otherwise the request fails
            // with noHubHandler and nothing is downloaded.
            if (!string.IsNullOrEmpty(request?.GameId))
            {
                var entry = Find(request!.GameId);
                var game = entry.Game;
                if (!HubClient.IsValidHubId(game.Hub?.Handler?.Id))
                    throw new BridgeException(BridgeErrorKind.HubUnavailable, I18n.T("host.library.errors.noHubHandler"),
                                              new { code = "noHubHandler" });

                targets = new List<(string, string)> { (game.GUID, game.Hub!.Handler!.Id) };
            }
            else
            {
                // Without a game id, every library entry whose handler has a valid hub id is a
                // target.
                targets = ArtworkTargets();
                // Nothing to fetch is not an error — a client may ask on every start-up.
                if (targets.Count == 0)
                    return;
            }

            // Re-probe the hub before reporting it offline.
            if (!await core.HubStatus.EnsureOnlineAsync(cancellationToken))
                throw Offline();

            // throwWhenAllFail makes a run where every download failed reach the client as an
            // error.
            await DownloadArtworkCoreAsync(targets, throwWhenAllFail: true, cancellationToken);
        }

        public async Task Reload()
        {
            // Handlers are not re-parsed under a running session.
            if (NucleusCore.SessionRunning)
                throw new BridgeException(BridgeErrorKind.Conflict,
                                          I18n.T("host.library.errors.sessionRunningReload"),
                                          new { code = "sessionRunning" });

            // Awaited, so the client's reply comes after the reload, save and notifications.
            await ReloadHandlersAsync(core);
        }

        /// <summary>
        /// Read straight from the App_Misc settings and mapped to the client's shape.
        /// </summary>
        public LibraryPreferences GetPreferences()
            => LibraryPreferencesMapper.FromLegacy(App_Misc.GamesSorting, App_Misc.ShowFavoriteOnly);

        public void SetPreferences(LibraryPreferences preferences)
        {
            if (preferences is null)
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "preferences are required.");

            // Sorting is always written; the favorites flag is written only when it differs.
            App_Misc.GamesSorting = LibraryPreferencesMapper.ToLegacy(preferences);

            if (App_Misc.ShowFavoriteOnly != preferences.FavoritesOnly)
                App_Misc.ShowFavoriteOnly = preferences.FavoritesOnly;
        }

        /// <summary>
        /// Re-parses the handler files, saves the library and tells every client
        /// that the catalog changed; an update check then runs in the background.
        /// </summary>
        internal static async Task ReloadHandlersAsync(NucleusCore core)
        {
            var manager = Manager;
            // Parsing with force: true runs on the thread pool; applying the result runs back on
            // the calling context.
            var scan = await Task.Run(() => manager.ScanHandlerFiles(force: true));
            var changes = manager.ApplyHandlerScan(scan);

            await core.UserProfile.SaveAsync();

            // "In use" adds added, updated and fixed handlers: 3 added, 1 updated and 0 fixed log
            // as 4 in use.
            ServiceLog.Info($"reloaded {scan.Parsed.Count} handler(s): " +
                            $"{changes.Added.Count + changes.Updated.Count + changes.Fixed.Count} in use, " +
                            $"{changes.Invalid.Count} with errors, {changes.Removed.Count} removed");

            // Every client is told to refresh everything, then HandlersChanged lists every loaded
            // handler GUID.
            core.Notifier.Everything();

            core.Events.Emit(new HandlersChanged { GameIds = manager.Games.Keys.ToList() });
            // The hook is raised with an empty list.
            LibraryHooks.RaiseHandlersReplaced(new List<string>());

            // The targets are taken before the detached task starts, from the library as it is
            // after the reload.
            var targets = HandlerUpdateChecker.LibraryTargets();
            // Detached from the request: a client hanging up must not cancel the check,
            // and the request does not wait on the hub.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await core.HubStatus.EnsureOnlineAsync(CancellationToken.None).ConfigureAwait(false))
                        await core.Updates.CheckAsync(targets, throwWhenOffline: false, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn("update check after reload failed", ex);
                }
            });
        }

        /// <summary>
        /// Null entries and entries without a handler are skipped; entries sharing a GUID, compared
        /// case-insensitively, collapse to the first in list order, so "ABC" and "abc" yield one.
        /// </summary>
        private static IEnumerable<UserGameInfo> LibraryEntries()
            => Manager.User.Games
                .Where(g => g?.Game is not null)
                .GroupBy(g => g.GameGuid, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First());

        /// <summary>
        /// Every GUID-based request goes through here, so an empty id is InvalidRequest and an
        /// unknown one NotFound everywhere.
        /// </summary>
        private static UserGameInfo Find(string? gameId)
        {
            if (string.IsNullOrEmpty(gameId))
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "gameId is required.");

            return LibraryEntries().FirstOrDefault(g => string.Equals(g.GameGuid, gameId, StringComparison.OrdinalIgnoreCase))
                ?? throw new BridgeException(BridgeErrorKind.NotFound,
                                             I18n.T("host.errors.gameNotFound"),
                                             new { gameId });
        }

        /// <summary>
        /// Checks the executable a client is about to register, with explicit
        /// codes for the missing file and the exFAT filesystem.
        /// </summary>
        private static string CheckExecutable(string? rawPath)
        {
            // Spaces and surrounding quotes are trimmed, so a path pasted from a file manager is
            // accepted.
            var path = rawPath?.Trim().Trim('"') ?? "";
            if (path.Length == 0)
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "executablePath is required.");

            try
            {
                // A relative path is resolved against the process's current directory.
                path = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                // Whatever exception a bad path raises, the request is wrong.
                throw new BridgeException(BridgeErrorKind.InvalidRequest, "executablePath is not a valid path.");
            }

            // The not-found error carries the normalized path, so the client can show what was
            // checked.
            if (!File.Exists(path))
                throw new BridgeException(BridgeErrorKind.NotFound,
                                          I18n.T("host.library.errors.executableNotFound"),
                                          new { code = "fileNotFound", path });

            // The exFAT check runs last, only on a file that exists.
            if (DriveFormat.IsExFat(path))
                throw new BridgeException(BridgeErrorKind.Conflict,
                                          I18n.T("host.library.errors.exFat"),
                                          new { code = "exFat" });

            return path;
        }

        private static BridgeException HandlerMismatch(string handlerGameId, string path)
        {
            // A handler id that is not loaded at all gives handlerNotFound rather than a mismatch.
            if (!Manager.Games.TryGetValue(handlerGameId, out var game))
                return new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.library.errors.handlerNotFound"),
                                           new { code = "handlerNotFound", gameId = handlerGameId });

            // A multi-build handler lists every name, for example "a.exe, b.exe"; otherwise its
            // single ExecutableName is shown.
            var declared = game.ExecutableNames?.Length > 0
                ? string.Join(", ", game.ExecutableNames)
                : game.ExecutableName;

            var fileName = Path.GetFileName(path);
            return new BridgeException(BridgeErrorKind.NotFound,
                                       I18n.T("host.library.errors.handlerMismatch",
                                              new { fileName, game = game.GameName, declared }),
                                       new { code = "handlerMismatch", declared });
        }

        /// <summary>
        /// The message names the hub by its display name.
        /// </summary>
        private BridgeException Offline()
            => new BridgeException(BridgeErrorKind.HubUnavailable,
                                   I18n.T("host.hub.errors.offline", new { hub = core.Hub.DisplayName }),
                                   new { code = "offline" });

        /// <summary>
        /// Adds a library entry for a match: any previous entry for the same
        /// executable or the same game is replaced, because one game can only be
        /// played one way at a time.
        /// </summary>
        private static UserGameInfo AddToLibrary(GenericGameInfo game, string path)
        {
            // This is the live list held by GameManager, so changes here are the library itself.
            var games = Manager.User.Games;

            // Both rules apply: re-adding game X at a new path drops X's old entry, and adding
            // game Y on X's executable drops X's entry.
            games.RemoveAll(g =>
                string.Equals(g.ExePath, path, StringComparison.OrdinalIgnoreCase)
                || string.Equals(g.GameGuid, game.GUID, StringComparison.OrdinalIgnoreCase));

            // First launch still applies to a re-added game.
            game.MetaInfo.FirstLaunch = true;

            // Same as in SetExecutable: a multi-build handler takes the chosen file's name.
            if (game.ExecutableNames is not null)
                game.ExecutableName = Path.GetFileName(path);

            var entry = new UserGameInfo();
            // InitializeDefault builds the entry from the handler, and ExePath is then set to the
            // checked path.
            entry.InitializeDefault(game, path);
            entry.ExePath = path;
            games.Add(entry);

            return entry;
        }

        /// <summary>
        /// Used by Remove and by the menu actions.
        /// </summary>
        private void RemoveGame(string? gameId)
        {
            // The game of a running session cannot be removed.
            if (NucleusCore.SessionRunning && string.Equals(GameProfile.Game?.GUID, gameId, StringComparison.OrdinalIgnoreCase))
                throw new BridgeException(BridgeErrorKind.Conflict,
                                          I18n.T("host.library.errors.sessionRunning"),
                                          new { code = "sessionRunning" });

            // An id that matches no entry is reported as gameNotFound.
            if (!RemoveFromLibrary(core, gameId))
                throw new BridgeException(BridgeErrorKind.NotFound,
                                          I18n.T("host.errors.gameNotFound"),
                                          new { gameId });
        }

        /// <summary>
        /// The removal both the bridge and the menu actions run: drops the library
        /// entry, saves the library and deletes the game's cached assets and icon.
        /// </summary>
        internal static bool RemoveFromLibrary(NucleusCore core, string gameId)
        {
            // RemoveAll removes every entry with this GUID, including duplicates that
            // LibraryEntries hides; when none match, nothing is saved, deleted or announced.
            if (Manager.User.Games.RemoveAll(g => string.Equals(g.GameGuid, gameId, StringComparison.OrdinalIgnoreCase)) == 0)
                return false;

            core.UserProfile.SaveAsync();
            // Assets and icon are deleted by GUID after the entry is gone from the list.
            GameAssetFiles.Delete(gameId);
            core.Icons.Delete(gameId);

            ServiceLog.Info($"removed {gameId} from the library");
            core.Notifier.GamesChanged(gameId);
            return true;
        }

        /// <summary>
        /// Only entries whose handler has a valid hub id can fetch artwork; the handler id is the
        /// one sent to the hub.
        /// </summary>
        private static List<(string gameId, string handlerId)> ArtworkTargets()
            => LibraryEntries()
                .Where(e => HubClient.IsValidHubId(e.Game.Hub?.Handler?.Id))
                .Select(e => (e.Game.GUID, e.Game.Hub!.Handler!.Id))
                .ToList();

        /// <summary>
        /// targets must not be empty, since the final progress event reads its last element; every
        /// caller returns earlier on an empty list.
        /// </summary>
        private async Task DownloadArtworkCoreAsync(List<(string gameId, string handlerId)> targets, bool throwWhenAllFail, CancellationToken cancellationToken)
        {
            // One download run at a time.
            await artworkQueue.WaitAsync(cancellationToken);
            // The wait sits outside the try, so a cancellation while waiting throws without
            // releasing a slot that was never taken.
            try
            {
                var failures = 0;
                Exception? lastError = null;

                for (var i = 0; i < targets.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var (gameId, handlerId) = targets[i];
                    // Progress is sent before each download: with 3 targets clients see Done 0, 1
                    // and 2, then the final Done 3.
                    core.Events.Emit(new ArtworkProgress { GameId = gameId, Done = i, Total = targets.Count });

                    // A failed download is counted and the loop goes on; only a cancellation of
                    // this request's token escapes the loop.
                    try
                    {
                        // Clients are notified only when the download reports true.
                        if (await core.Artwork.DownloadAsync(gameId, handlerId, cancellationToken).ConfigureAwait(false))
                            core.Notifier.GamesChanged(gameId);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        Interlocked.Increment(ref failures);
                        lastError = ex;
                        ServiceLog.Warn($"artwork of {gameId} could not be downloaded", ex);
                    }
                }

                // The closing event carries the last target's id with Done equal to Total.
                core.Events.Emit(new ArtworkProgress { GameId = targets[targets.Count - 1].gameId, Done = targets.Count, Total = targets.Count });

                // The run is an error only when every target failed; one success among many keeps
                // it silent apart from the logged warnings.
                if (throwWhenAllFail && failures == targets.Count && lastError is not null)
                {
                    // Every fetch failed: the hub status is updated and the client is told.
                    core.HubStatus.Report(lastError is not HubUnavailableException);
                    // The message passes on the last failure's text as the reason.
                    throw new BridgeException(BridgeErrorKind.HubUnavailable,
                                              I18n.T("host.library.errors.artworkFailed", new { reason = lastError.Message }),
                                              new { code = "downloadFailed" });
                }
            }
            finally
            {
                // Released in finally, so a failed or cancelled run does not block later runs.
                artworkQueue.Release();
            }
        }

        private void DownloadArtworkInBackground(string gameId)
        {
            // Reuses the library-wide filter, so a game without a valid hub id starts no task.
            var targets = ArtworkTargets().Where(t => t.gameId == gameId).ToList();
            if (targets.Count == 0)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Background runs pass throwWhenAllFail false, and any exception ends in the
                    // log, not at a client.
                    if (await core.HubStatus.EnsureOnlineAsync(CancellationToken.None).ConfigureAwait(false))
                        await DownloadArtworkCoreAsync(targets, throwWhenAllFail: false, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn($"artwork download of {gameId} failed", ex);
                }
            });
        }

        private void CheckUpdateInBackground(string gameId)
        {
            // Only the newly added game is checked, and nothing starts when it yields no targets.
            var targets = HandlerUpdateChecker.LibraryTargets(new[] { gameId });
            if (targets.Count == 0)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    if (await core.HubStatus.EnsureOnlineAsync(CancellationToken.None).ConfigureAwait(false))
                        await core.Updates.CheckAsync(targets, throwWhenOffline: false, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn($"update check of {gameId} failed", ex);
                }
            });
        }
    }
}
