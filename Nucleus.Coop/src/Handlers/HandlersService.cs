/*
 * Lists the loaded handlers and the handler files that failed to load, and installs handlers
 * either from a local .js, .nc or .zip file or by downloading a package from the hub. Installs and
 * updates go through one path: take the single-slot install queue, extract into a hidden work
 * folder when needed, check for conflicts, delete any same-game handler under another title, copy
 * the files in, then load the script into the GameManager and announce the change. Each stage is
 * reported as a HandlerProgress event, and the work folder is deleted and the queue released
 * whether the install succeeds or fails. Hub failures are turned into BridgeExceptions, and the
 * hub online status is updated from the outcome of hub calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Library;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.Generic;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>
    /// The engine behind the handlers.* and hub.* methods: GameManager for the
    /// installed handlers, NucleusCore for the hub, library, updates and status.
    /// </summary>
    public sealed class HandlersService : IHandlersService, IHandlerUpdater
    {
        /// <summary>
        /// Shared services used here: hub client, hub status, update checker, event bus, notifier
        /// and user profile.
        /// </summary>
        private readonly NucleusCore core;
        /// <summary>
        /// Single-slot gate so only one install or update touches the handlers folder at a time;
        /// both install paths take it and release it in their finally blocks.
        /// </summary>
        private readonly SemaphoreSlim installQueue = new SemaphoreSlim(1, 1);

        public HandlersService(NucleusCore core)
        {
            this.core = core;
        }

        private static GameManager Manager
        {
            // Reads the singleton on every access instead of caching it in a field.
            get { return GameManager.Instance; }
        }

        // ---- handler files ----

        public List<InstalledHandler> ListInstalled()
        {
            // Game Guids that have an entry in the user's library, compared case-insensitively,
            // used only to fill InLibrary.
            HashSet<string> library = new HashSet<string>(
                Manager.User.Games.Select(g => g.GameGuid),
                StringComparer.OrdinalIgnoreCase);
            // Sorted by display name ignoring case; a blank hub id becomes null, and Version is
            // null when there is no hub handler or its version is negative.
            return Manager.Games.Values.OrderBy(g => g.GameName, StringComparer.CurrentCultureIgnoreCase).Select(g => new InstalledHandler
            {
                GameId = g.GUID,
                GameName = g.GameName ?? g.GUID,
                HandlerId = string.IsNullOrWhiteSpace(g.Hub?.Handler?.Id) ? null : g.Hub.Handler.Id,
                Version = g.Hub?.Handler == null || g.Hub.Handler.Version < 0 ? (int?)null : g.Hub.Handler.Version,
                InLibrary = library.Contains(g.GUID)
            }).ToList();
        }

        public List<HandlerFileError> ListErrors()
        {
            return FileErrors(Manager.HandlerInfos);
        }

        /// <summary>
        /// Keeps only non-null, invalid entries whose file is not an ignored script. When an entry
        /// still has a loaded GenericGameInfo and an Error, an older loaded copy is still in use,
        /// so PreviousVersionInUse is set and ErrorDetails is shown. Otherwise Error is shown,
        /// falling back to a description of the game info.
        /// </summary>
        internal static List<HandlerFileError> FileErrors(IEnumerable<HandlerInfo> infos)
        {
            return infos
                .Where(i => i != null && !i.IsValid && !HandlerFileIndex.IsIgnoredScript(i.FileName ?? ""))
                .OrderBy(i => i.FileName, StringComparer.CurrentCultureIgnoreCase)
                .Select(i => new HandlerFileError
                {
                    File = i.FileName ?? "",
                    GameName = string.IsNullOrEmpty(i.GameName) ? null : i.GameName,
                    GameId = string.IsNullOrEmpty(i.GUID) ? null : i.GUID,
                    PreviousVersionInUse = i.GenericGameInfo != null && i.Error != null,
                    Error = (i.GenericGameInfo != null && i.Error != null ? i.ErrorDetails : i.Error) ?? HandlerInfoError(i)
                })
                .ToList();
        }

        private static string HandlerInfoError(HandlerInfo info)
        {
            // Falls back to the localized "unreadable" text when Describe yields null.
            return HandlerInfo.Describe(info.GenericGameInfo) ?? I18n.T("engine.handlers.invalid.unreadable");
        }

        // ---- install and updates ----

        public Task<InstallResult> Install(InstallHandlerRequest request, CancellationToken cancellationToken)
        {
            // A null request or id becomes an empty string, which the id check rejects.
            string handlerId = request?.HandlerId?.Trim() ?? "";
            if (!HubClient.IsValidHubId(handlerId))
                throw new BridgeException(BridgeErrorKind.InvalidParams, "handlerId is not a valid hub handler id.");
            // A fresh install has no game id yet, so progress events carry null until the result
            // is known.
            return InstallFromHubAsync(handlerId, null, cancellationToken);
        }

        public Task<InstallResult> Update(GameRequest request, CancellationToken cancellationToken)
        {
            // A missing game id becomes an empty string, which UpdateAsync rejects with
            // InvalidParams.
            return UpdateAsync(request?.GameId ?? "", cancellationToken);
        }

        // ---- installing a local handler file (Install handler…, drag-and-drop) ----

        /// <summary>
        /// Installs the handler file at <paramref name="request"/>.Path: a .js
        /// script or a .nc or .zip package.
        /// </summary>
        public async Task<InstallResult> InstallFromFile(InstallFromFileRequest request)
        {
            // Trims whitespace and then surrounding double quotes, so a path pasted with quotes
            // still resolves.
            string path = request?.Path?.Trim().Trim('"') ?? "";
            if (path.Length == 0)
                throw new BridgeException(BridgeErrorKind.InvalidParams, "path is required.");
            if (!System.IO.File.Exists(path))
                throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.errors.fileNotFound"), new { path });
            // Lowercased before comparing, so ".NC" or ".Js" are accepted too.
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".nc" && extension != ".zip" && extension != ".js")
                throw new BridgeException(BridgeErrorKind.InvalidParams, I18n.T("host.handlers.errors.unsupportedFile"), new { reason = "unsupportedFile" });
            // All input checks and the session check run before waiting on the queue, so bad input
            // fails at once without queuing.
            RefuseDuringSession();

            // Waits without a token: a local-file install cannot be cancelled.
            await installQueue.WaitAsync();
            // Stays null on the .js path, which needs no work folder, so the finally block only
            // deletes a folder that was created.
            string work = null;
            try
            {
                string handlersFolder = Manager.GetJsScriptsPath();
                InstalledHandlerFiles installed;
                if (extension == ".js")
                {
                    // The script is read in place; a .js that is not a handler is refused before
                    // any file is touched.
                    HandlerScriptInfo script = HandlerScript.ParseFile(path);
                    if (!script.IsHandler)
                        throw new BridgeException(BridgeErrorKind.InvalidParams, I18n.T("host.handlers.errors.notAHandler"), new { reason = "notAHandler" });
                    string title = System.IO.Path.GetFileNameWithoutExtension(path);
                    // With Overwrite false this throws a Conflict when the handler is already
                    // installed; otherwise it returns the title of a same-game handler to delete.
                    string replaced = CheckConflict(handlersFolder, title, script.Guid, request.Overwrite);
                    // Null percent: copying a single script has no measurable progress.
                    Progress(path, null, HandlerInstallStage.Installing, null);
                    installed = await Task.Run(() =>
                    {
                        // The replaced handler is deleted before the new script is written; the
                        // file work runs on the thread pool.
                        RemoveReplacedHandler(handlersFolder, replaced, title);
                        return HandlerFiles.InstallScript(path, handlersFolder);
                    });
                }
                else
                {
                    // Packages are extracted into a hidden work folder inside the handlers folder.
                    work = NewWorkFolder(handlersFolder);
                    Progress(path, null, HandlerInstallStage.Installing, 0);
                    // Extraction percentages are forwarded as Installing progress events.
                    IProgress<int> progress = new Progress<int>(p => Progress(path, null, HandlerInstallStage.Installing, p));
                    ExtractedHandler extracted = await Task.Run(() => HandlerFiles.Extract(path, work, progress, CancellationToken.None));
                    // Runs after extraction because the title and Guid come from the extracted
                    // package.
                    string replaced = CheckConflict(handlersFolder, extracted.Title, extracted.Script.Guid, request.Overwrite);
                    installed = await Task.Run(() =>
                    {
                        RemoveReplacedHandler(handlersFolder, replaced, extracted.Title);
                        return HandlerFiles.Install(extracted, handlersFolder);
                    });
                }
                // A null hub version means no latest version is recorded for local installs.
                InstallResult result = LoadInstalled(installed, null);
                Progress(path, result.GameId, HandlerInstallStage.Ready, 100);
                return result;
            }
            catch (InvalidHandlerPackageException e)
            {
                // A malformed local package is reported to the caller as bad input
                // (InvalidParams), unlike the hub path.
                Progress(path, null, HandlerInstallStage.Failed, null, e.Message);
                throw new BridgeException(BridgeErrorKind.InvalidParams, e.Message, new { reason = "invalidPackage" });
            }
            catch (BridgeException e) when (e.Kind == BridgeErrorKind.Conflict)
            {
                // Conflicts from CheckConflict are rethrown unchanged so the caller keeps the
                // alreadyInstalled details.
                Progress(path, null, HandlerInstallStage.Failed, null, e.Message);
                throw;
            }
            catch (Exception e)
            {
                // Any other error, including other BridgeExceptions, is rethrown as is after a
                // Failed event.
                Progress(path, null, HandlerInstallStage.Failed, null, e.Message);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so work folders do not pile up and the queue is
                // never left taken.
                if (work != null) HandlerFiles.TryDeleteFolder(work);
                installQueue.Release();
            }
        }

        public async Task CheckUpdates()
        {
            List<HandlerUpdateChecker.Target> targets = HandlerUpdateChecker.LibraryTargets(null);
            // Nothing to check: returns without contacting the hub.
            if (targets.Count == 0) return;
            try
            {
                await core.Updates.CheckAsync(targets, true, CancellationToken.None);
            }
            catch (HubUnavailableException e)
            {
                // An unreachable hub is reported as an Upstream "offline" error.
                throw Offline(e);
            }
        }

        /// <summary>
        /// The hub's screenshots for a handler. The hub answers with IGDB image
        /// ids; this turns them into full image URLs.
        /// </summary>
        public async Task<List<string>> Screenshots(HubHandlerRequest request)
        {
            string handlerId = request?.HandlerId?.Trim() ?? "";
            // Same id check as Install, so malformed ids never reach the hub.
            if (!HubClient.IsValidHubId(handlerId))
                throw new BridgeException(BridgeErrorKind.InvalidParams, "handlerId is not a valid hub handler id.");
            try
            {
                HubHandlerInfo handler = await core.Hub.GetHandlerAsync(handlerId, CancellationToken.None);
                // A successful call marks the hub online; an unreachable hub marks it offline
                // before the error is mapped.
                core.HubStatus.Report(true);
                // Each IGDB image id becomes a URL at the "t_screenshot_big" size; an unknown
                // handler yields an empty list.
                return handler?.ScreenshotIds.Select(id => HubClient.IgdbImageUrl(id, "t_screenshot_big")).ToList()
                    ?? new List<string>();
            }
            catch (HubUnavailableException e)
            {
                core.HubStatus.Report(false);
                throw Offline(e);
            }
        }

        public Task<bool> CheckHub(CheckHubRequest request)
        {
            // A missing request or Force value means a non-forced check.
            return core.HubStatus.CheckNowAsync(request?.Force ?? false);
        }

        public bool IsUpdateAvailable(string gameId)
        {
            // All four must hold, so while the hub is offline this is false even if a handler is
            // flagged as updatable.
            return core.HubStatus.IsOnline
                   && Manager.Games.TryGetValue(gameId, out GenericGameInfo info)
                   && info.UpdateAvailable
                   && info.MetaInfo.CheckUpdate;
        }

        public int? LatestVersion(string gameId)
        {
            return core.Updates.LatestVersion(gameId);
        }

        /// <summary>
        /// Checks one handler against the hub: null if there is nothing to check
        /// or the hub could not be reached, otherwise whether an update is
        /// available afterwards.
        /// </summary>
        public async Task<bool?> CheckAsync(string gameId, CancellationToken cancellationToken)
        {
            // Targets only this game; an empty list means it is not checkable.
            List<HandlerUpdateChecker.Target> targets = HandlerUpdateChecker.LibraryTargets(new[] { gameId });
            if (targets.Count == 0) return null;
            try
            {
                await core.Updates.CheckAsync(targets, true, cancellationToken);
                return IsUpdateAvailable(gameId);
            }
            catch (HubUnavailableException)
            {
                // Only hub unavailability is swallowed; any other exception still propagates.
                return null; // offline: no new information
            }
        }

        public Task<InstallResult> UpdateAsync(string gameId, CancellationToken cancellationToken)
        {
            // Rejects an empty id (InvalidParams), an unknown game (NotFound) and a handler that
            // did not come from the hub (Conflict, notFromHub).
            if (string.IsNullOrEmpty(gameId))
                throw new BridgeException(BridgeErrorKind.InvalidParams, "gameId is required.");
            if (!Manager.Games.TryGetValue(gameId, out GenericGameInfo info))
                throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.errors.gameNotFound"), new { gameId });
            string id = info.Hub?.Handler?.Id;
            if (!HubClient.IsValidHubId(id))
                throw new BridgeException(BridgeErrorKind.Conflict, I18n.T("host.handlers.errors.notFromHub"), new { reason = "notFromHub" });
            // Passing the existing Guid lets progress events name the game from the first stage
            // on.
            return InstallFromHubAsync(id, info.GUID, cancellationToken);
        }

        // ---- fetching + installing a hub handler ----

        private async Task<InstallResult> InstallFromHubAsync(string handlerId, string gameId, CancellationToken cancellationToken)
        {
            // Checked before waiting; a cancelled wait throws before the try, so no Failed event
            // is sent and the queue, never taken, is not released.
            RefuseDuringSession();
            await installQueue.WaitAsync(cancellationToken);
            string work = null;
            try
            {
                Progress(handlerId, gameId, HandlerInstallStage.Downloading, 0);

                HubHandlerInfo handler;
                try
                {
                    // A null answer means the hub does not know the id; that NotFound is not a
                    // HubUnavailableException, so it bypasses the inner catch.
                    handler = await core.Hub.GetHandlerAsync(handlerId, cancellationToken)
                              ?? throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.handlers.errors.unknownToHub"), new { handlerId });
                    core.HubStatus.Report(true);
                }
                catch (HubUnavailableException e)
                {
                    core.HubStatus.Report(false);
                    throw Offline(e);
                }

                HubPackageInfo package = handler.Package;
                // A missing package or a version below 1 means there is nothing to download.
                if (package == null || package.Version < 1)
                    throw new BridgeException(BridgeErrorKind.NotFound, I18n.T("host.handlers.errors.noPackage"), new { handlerId });
                // Refuses to download when the hub gives no checksum to verify against.
                if (package.Sha256.Length == 0)
                    throw new BridgeException(BridgeErrorKind.Upstream, I18n.T("host.handlers.errors.noChecksum"), new { reason = "downloadFailed" });

                string handlersFolder = Manager.GetJsScriptsPath();
                work = NewWorkFolder(handlersFolder);
                // For handler id "abc" and package version 3 the archive is named
                // "handler-abc-v3.nc" inside the work folder.
                string archive = System.IO.Path.Combine(work, "handler-" + handler.Id + "-v" + package.Version + ".nc");
                IProgress<int?> downloadProgress = new Progress<int?>(p => Progress(handlerId, gameId, HandlerInstallStage.Downloading, p));
                try
                {
                    // The download is verified against the hub's SHA-256.
                    await core.Hub.DownloadToFileAsync(core.Hub.PackageUrl(handler.Id, package.Version, true), archive, package.Sha256, downloadProgress, cancellationToken);
                }
                catch (HubUnavailableException e)
                {
                    // A failed download is reported as Upstream "downloadFailed" and, unlike the
                    // metadata request, does not change the hub status.
                    throw new BridgeException(BridgeErrorKind.Upstream, e.Message, new { reason = "downloadFailed" });
                }
                catch (PackageChecksumException e)
                {
                    // The expected and actual hashes are logged, and the caller gets a Conflict
                    // with reason checksumMismatch.
                    ServiceLog.Warn("handler " + handler.Id + " v" + package.Version + ": SHA-256 mismatch, expected " + e.Expected + ", got " + e.Actual);
                    throw new BridgeException(BridgeErrorKind.Conflict, e.Message, new { reason = "checksumMismatch" });
                }

                // Progress restarts at 0 for the Installing stage after the download finishes.
                Progress(handlerId, gameId, HandlerInstallStage.Installing, 0);
                IProgress<int> extractProgress = new Progress<int>(p => Progress(handlerId, gameId, HandlerInstallStage.Installing, p));
                string extractFolder = System.IO.Path.Combine(work, "files");
                // Extraction honours the cancellation token, so a cancel here lands in the
                // cancellation catch.
                ExtractedHandler extracted = await Task.Run(() => HandlerFiles.Extract(archive, extractFolder, extractProgress, cancellationToken), cancellationToken);

                // Overwrite is true, so hub installs and updates never hit the alreadyInstalled
                // refusal; only the title to delete is returned.
                string replaced = CheckConflict(handlersFolder, extracted.Title, extracted.Script.Guid, true);
                // This file step is not given the token, so once started it runs to completion.
                InstalledHandlerFiles installed = await Task.Run(() =>
                {
                    RemoveReplacedHandler(handlersFolder, replaced, extracted.Title);
                    return HandlerFiles.Install(extracted, handlersFolder);
                });
                // The larger of the two versions is recorded as latest; for example handler
                // version 5 and package version 4 record 5.
                InstallResult result = LoadInstalled(installed, Math.Max(handler.Version, package.Version));
                // A fresh install learns its game id from the result, so the Ready event names the
                // game.
                Progress(handlerId, gameId ?? result.GameId, HandlerInstallStage.Ready, 100);
                return result;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                Progress(handlerId, gameId, HandlerInstallStage.Failed, null, I18n.T("common.errors.cancelled"));
                throw;
            }
            catch (InvalidHandlerPackageException e)
            {
                // A malformed hub package is reported as a Conflict, not as bad input, because the
                // caller sent a valid id.
                Progress(handlerId, gameId, HandlerInstallStage.Failed, null, e.Message);
                throw new BridgeException(BridgeErrorKind.Conflict, e.Message, new { reason = "invalidPackage" });
            }
            catch (Exception e)
            {
                // BridgeException messages are passed through; other errors are wrapped in the
                // localized "install failed" text.
                Progress(handlerId, gameId, HandlerInstallStage.Failed, null, e is BridgeException ? e.Message : I18n.T("host.handlers.errors.installFailed", new { error = e.Message }));
                throw;
            }
            finally
            {
                if (work != null) HandlerFiles.TryDeleteFolder(work);
                installQueue.Release();
            }
        }

        // ---- overwrite rules ----

        /// <summary>
        /// Returns the handler file this install replaces, or null. Without
        /// overwrite, an install is refused when the same file or a handler for
        /// the same game Guid is already installed. A handler for the same game
        /// under a different file title is replaced.
        /// </summary>
        private static string CheckConflict(string handlersFolder, string title, string guid, bool overwrite)
        {
            // Finds an already loaded game with the same Guid, ignoring case; an empty Guid
            // matches nothing.
            GenericGameInfo existing = string.IsNullOrEmpty(guid) ? null : Manager.Games.Values.FirstOrDefault(g => string.Equals(g.GUID, guid, StringComparison.OrdinalIgnoreCase));
            string existingTitle = existing?.JsFileName == null ? null : System.IO.Path.GetFileNameWithoutExtension(existing.JsFileName);
            // Detects a file with the same title even when its Guid differs or it failed to load.
            bool sameFileInstalled = System.IO.File.Exists(HandlerFiles.ScriptPathFor(handlersFolder, title));
            // Without overwrite, either a same-title file or a same-Guid game refuses the install;
            // the error data says whether the folder has a recycle bin.
            if (!overwrite && (sameFileInstalled || existingTitle != null))
            {
                string name = existing?.GameName ?? title;
                throw new BridgeException(BridgeErrorKind.Conflict, I18n.T("host.handlers.errors.alreadyInstalled", new { name }), new { reason = "alreadyInstalled", gameId = existing?.GUID, gameName = name, recycleBin = FileUtil.HasRecycleBin(handlersFolder) });
            }
            // Returns the old title only when it differs: existing "GameA" and new "GameA2" with
            // the same Guid returns "GameA" for deletion, while a matching title returns null and
            // the install overwrites the file in place.
            return existingTitle != null && !string.Equals(existingTitle, title, StringComparison.OrdinalIgnoreCase) ? existingTitle : null;
        }

        private static void RemoveReplacedHandler(string handlersFolder, string replacedTitle, string newTitle)
        {
            // Re-checks the titles so the handler just being installed is never deleted.
            if (replacedTitle != null && !string.Equals(replacedTitle, newTitle, StringComparison.OrdinalIgnoreCase))
            {
                HandlerFiles.DeleteHandlerFiles(handlersFolder, replacedTitle);
                ServiceLog.Info("removed " + replacedTitle + ".js, replaced by " + newTitle + ".js (same game)");
            }
        }

        private InstallResult LoadInstalled(InstalledHandlerFiles installed, int? hubVersion)
        {
            // The first library entry per Guid is captured before AddScript changes the loaded
            // games.
            GameManager manager = Manager;

            // The executable path of the first library entry of each game.
            Dictionary<string, string> exePathByGuid = manager.User.Games
                .Where(g => !string.IsNullOrEmpty(g.GameGuid) && g.ExePath != null)
                .GroupBy(g => g.GameGuid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().ExePath, StringComparer.OrdinalIgnoreCase);

            GenericGameInfo info = manager.AddScript(installed.Title, new bool[2]);
            // A script that does not load or has no Guid is refused with invalidHandler.
            if (info == null || string.IsNullOrEmpty(info.GUID))
                throw new BridgeException(BridgeErrorKind.Conflict, I18n.T("host.handlers.errors.invalidHandler"), new { reason = "invalidHandler", file = installed.Title + ".js" });

            // Drop other game records that still point at the same handler file.
            foreach (string guid in manager.Games.Values.Where(g => !ReferenceEquals(g, info) && string.Equals(g.JsFileName, installed.Title + ".js", StringComparison.OrdinalIgnoreCase)).Select(g => g.GUID).ToList())
            {
                // Removed from both Games and GameInfos so the two stay consistent.
                manager.Games.Remove(guid);
                manager.GameInfos.Remove(guid);
            }

            // A library entry bound to the same game Guid stays bound to it.
            UserGameInfo bound = manager.User.Games.FirstOrDefault(g => string.Equals(g.GameGuid, info.GUID, StringComparison.OrdinalIgnoreCase));
            if (bound != null)
            {
                if (exePathByGuid.TryGetValue(info.GUID, out string exePath) && string.Equals(exePath, bound.ExePath, StringComparison.OrdinalIgnoreCase))
                    bound.ExePath = exePath;

                // The save is not awaited, so the install returns without waiting for it.
                core.UserProfile.SaveAsync();
            }

            // Only hub installs record a latest version, which feeds LatestVersion.
            if (hubVersion != null)
                core.Updates.SetLatestVersion(info.GUID, hubVersion.Value);

            ServiceLog.Info("installed handler " + installed.Title + ".js (" + info.GUID + ", version " + info.Hub?.Handler?.Version + ")");
            // Three notifications go out, each carrying only the installed game's Guid.
            core.Events.Emit(new HandlersChanged { GameIds = new List<string> { info.GUID } });
            core.Notifier.GamesChanged(info.GUID);
            LibraryHooks.RaiseHandlersReplaced(new List<string> { info.GUID });

            // ExecutableName is the first of ExecutableNames when that list exists, else the
            // single name; the list drops blank names. A folder is suggested only when the game is
            // not yet in the library.
            return new InstallResult
            {
                GameId = info.GUID,
                GameName = info.GameName ?? installed.Title,
                ExecutableName = info.ExecutableNames != null && info.ExecutableNames.Length > 0 ? info.ExecutableNames[0] : info.ExecutableName,
                ExecutableNames = info.ExecutableNames != null && info.ExecutableNames.Length > 0
                    ? info.ExecutableNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
                    : (string.IsNullOrWhiteSpace(info.ExecutableName) ? new List<string>() : new List<string> { info.ExecutableName }),
                InLibrary = bound != null,
                SuggestedFolder = bound == null ? SuggestFolder(info) : null
            };
        }

        private static string SuggestFolder(GenericGameInfo info)
        {
            // Only handlers with a Steam id get a suggestion; a missing path or any lookup error
            // yields null.
            if (string.IsNullOrWhiteSpace(info.SteamID)) return null;
            try
            {
                string path = Manager.AutoSearchGameInstallPath(info);
                return !string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path) ? path : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string NewWorkFolder(string handlersFolder)
        {
            // Named ".install-" plus the first 8 hex digits of a new Guid, unique enough for
            // concurrent leftovers.
            string folder = System.IO.Path.Combine(handlersFolder, ".install-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            System.IO.DirectoryInfo info = System.IO.Directory.CreateDirectory(folder);
            // Hiding the folder is best-effort; failure to set the attribute is ignored.
            try { info.Attributes |= System.IO.FileAttributes.Hidden; } catch (Exception) { }
            return folder;
        }

        private static void RefuseDuringSession()
        {
            // Handler files cannot change while a session is running; the caller gets a Conflict
            // with reason sessionRunning.
            if (NucleusCore.SessionRunning)
                throw new BridgeException(BridgeErrorKind.Conflict, I18n.T("host.handlers.errors.sessionRunning"), new { reason = "sessionRunning" });
        }

        // ---- error mapping & events ----

        private BridgeException Offline(HubUnavailableException e)
        {
            // The message names the hub and carries the underlying error text.
            return new BridgeException(BridgeErrorKind.Upstream, I18n.T("host.hub.errors.offlineBecause", new { name = core.Hub.DisplayName, error = e.Message }), new { reason = "offline" });
        }

        private void Progress(string source, string gameId, HandlerInstallStage stage, int? percent, string error = null)
        {
            try
            {
                // A failure to emit is logged and swallowed, so progress reporting cannot abort an
                // install.
                core.Events.Emit(new HandlerProgress
                {
                    Source = source,
                    GameId = gameId,
                    Stage = stage,
                    Percent = percent,
                    Error = error
                });
            }
            catch (Exception e)
            {
                ServiceLog.Warn("handlers.progress could not be sent", e);
            }
        }
    }
}
