/*
 * Keeps loaded handlers in step with the script files while the host runs. A HandlersWatcher on
 * the scripts folder and a one-shot retry timer both call RunAsync. RunAsync scans the files on
 * the thread pool and applies the scan on the UI thread, one run at a time. The manager's
 * HandlersChanged event drives OnHandlersChanged, which reports invalid scripts, removes games
 * whose handler is gone, emits events and starts an update check. Construct, then call Start;
 * Dispose unhooks the event and stops the watcher and timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Handlers;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.Generic;
using Nucleus.Gaming.Forms;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Library
{
    // Keeps the loaded games in step with the handler scripts while the host runs, watching the
    // folder they load from.
    internal sealed class HandlerHotReload : IDisposable
    {
        /// <summary>
        /// Delay before retrying a scan that found a session running.
        /// </summary>
        private const int SessionRetryMs = 5000;

        private readonly NucleusCore core;
        private readonly GameManager manager;
        /// <summary>
        /// A count of 1 means overlapping triggers from the watcher and timer wait their turn
        /// instead of scanning at the same time.
        /// </summary>
        private readonly SemaphoreSlim scanning = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created disarmed; each Change call arms it for a single run.
        /// </summary>
        private readonly Timer retry;
        private HandlersWatcher watcher;
        private bool disposed;

        public HandlerHotReload(NucleusCore core, GameManager manager)
        {
            this.core = core;
            this.manager = manager;
            // The returned task is dropped; RunAsync catches and logs its own failures.
            this.retry = new Timer(_ => RunAsync(), null, Timeout.Infinite, Timeout.Infinite);

            // Subscribed here, so every change the manager raises reaches OnHandlersChanged, not
            // only those from this class's scans.
            manager.HandlersChanged += OnHandlersChanged;
        }

        public void Start()
        {
            try
            {
                // If this throws, watcher stays null; Dispose allows for that.
                watcher = new HandlersWatcher(manager.GetJsScriptsPath());
                watcher.Changed += () => RunAsync();
                ServiceLog.Info("handlers: watching " + manager.GetJsScriptsPath());
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("handlers: the folder can't be watched, scripts reload on restart only", ex);
            }
        }

        // Not while a session is running; the scan is retried later instead.
        private static bool SessionBusy => NucleusCore.SessionRunning || GenericGameHandler.IsRunning;

        public async Task RunAsync()
        {
            if (disposed)
            {
                return;
            }

            // Callers that arrive during a run wait here, then scan again with the files as they
            // are by then.
            await scanning.WaitAsync().ConfigureAwait(false);
            try
            {
                if (SessionBusy)
                {
                    // The timer checks back in on its own.
                    retry.Change(SessionRetryMs, Timeout.Infinite);
                    return;
                }

                // The scan runs on the thread pool so the UI thread stays free.
                HandlerScan scan = await Task.Run(() => manager.ScanHandlerFiles(false)).ConfigureAwait(false);

                // An empty scan applies nothing and schedules no retry.
                if (scan.IsEmpty)
                {
                    return;
                }

                await core.Ui.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, because a session may have started while the
                    // scan ran.
                    if (SessionBusy)
                    {
                        retry.Change(SessionRetryMs, Timeout.Infinite);
                        return;
                    }

                    // Marks the changes raised while applying as coming from the folder.
                    applyingFolderChanges = true;

                    try
                    {
                        manager.ApplyHandlerScan(scan);
                    }
                    finally
                    {
                        // Reset even when applying throws; that exception then reaches the outer
                        // catch.
                        applyingFolderChanges = false;
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed run is only logged; no retry is scheduled for it.
                ServiceLog.Warn("handlers: hot reload failed", ex);
            }
            finally
            {
                // Released on every path, including the early returns for a busy session or an
                // empty scan.
                scanning.Release();
            }
        }

        // Set while a folder scan is being applied.
        private bool applyingFolderChanges;

        private void OnHandlersChanged(HandlerChanges changes)
        {
            foreach (HandlerInfo invalid in changes.Invalid)
            {
                ReportInvalid(invalid);
            }

            // Games whose handler is gone are taken out of the library.
            List<string> removed = new List<string>();

            // Iterates a copy, and counts only games that RemoveFromLibrary reports as removed.
            foreach (UserGameInfo game in changes.Orphaned.ToList())
            {
                if (LibraryService.RemoveFromLibrary(core, game.GameGuid))
                {
                    removed.Add(game.GameGuid);
                }
            }

            // The profile is saved for rebound games only when no game was removed here.
            if (changes.Rebound.Count > 0 && removed.Count == 0)
            {
                core.UserProfile.SaveAsync();
            }

            ServiceLog.Info($"handlers: {changes.Added.Count} added, {changes.Updated.Count} updated, {changes.Fixed.Count} fixed, {changes.Invalid.Count} with errors, {changes.Removed.Count} removed" + (removed.Count > 0 ? "; removed from the library: " + string.Join(", ", removed) : ""));

            // Without game ids, a bare HandlersChanged event goes out only if anything changed.
            // The notifier, hooks and update check are skipped.
            if (changes.GameIds.Count == 0)
            {
                if (changes.Any)
                {
                    core.Events.Emit(new HandlersChanged());
                }

                return;
            }

            // Per-game reload details go out only for changes applied from a folder scan;
            // otherwise Reloaded is sent as null.
            List<ReloadedHandler> reloaded = applyingFolderChanges ? Describe(changes, id => manager.Games.ContainsKey(id)) : new List<ReloadedHandler>();

            core.Events.Emit(new HandlersChanged { GameIds = changes.GameIds.ToList(), Reloaded = reloaded.Count > 0 ? reloaded : null });
            core.Notifier.GamesChanged(changes.GameIds);
            LibraryHooks.RaiseHandlersReplaced(changes.GameIds.ToList());

            // Only added, updated and fixed handlers are checked; removed and invalid ones and
            // empty GUIDs are left out.
            CheckUpdatesInBackground(
                changes.Added.Concat(changes.Updated).Concat(changes.Fixed)
                    .Select(h => h.GUID).Where(id => !string.IsNullOrEmpty(id)).ToList());
        }

        // One entry per game rather than per change; the first kind found for a game is kept.
        internal static List<ReloadedHandler> Describe(HandlerChanges changes, Func<string, bool> stillLoaded)
        {
            // Kinds are added in the order Fixed, Updated, Added, Removed. A game in both Fixed
            // and Updated is reported as Fixed, and ids are compared without case.
            List<ReloadedHandler> reloaded = new List<ReloadedHandler>();

            void Add(IEnumerable<HandlerInfo> infos, HandlerReloadKind kind)
            {
                foreach (HandlerInfo info in infos)
                {
                    string id = info.GUID;

                    if (string.IsNullOrEmpty(id) || reloaded.Any(r => string.Equals(r.GameId, id, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // A removal is not reported while a game with that id is still loaded.
                    if (kind == HandlerReloadKind.Removed && stillLoaded(id))
                    {
                        continue;
                    }

                    // The name falls back from GameName to FileName to the id.
                    reloaded.Add(new ReloadedHandler { GameId = id, GameName = info.GameName ?? info.FileName ?? id, Kind = kind });
                }
            }

            Add(changes.Fixed, HandlerReloadKind.Fixed);
            Add(changes.Updated, HandlerReloadKind.Updated);
            Add(changes.Added, HandlerReloadKind.Added);
            Add(changes.Removed, HandlerReloadKind.Removed);

            return reloaded;
        }

        private static void ReportInvalid(HandlerInfo invalid)
        {
            string title = I18n.T("engine.handlers.scriptError.title");
            // With GenericGameInfo set, the message says the previous version was kept. Otherwise
            // it shows the error, or a generic unreadable text when there is none.
            string message = invalid.GenericGameInfo != null ? I18n.T("host.handlers.reload.keptPrevious", new { file = invalid.FileName, details = invalid.ErrorDetails }) : invalid.Error ?? I18n.T("engine.handlers.invalid.unreadable");

            // Shown from a background task so the reload doesn't wait on it.
            Task.Run(() => UserPrompts.Notice(title, message, false, PromptOrigin.Background, PromptIcon.Warning));
        }

        private void CheckUpdatesInBackground(List<string> gameIds)
        {
            if (gameIds.Count == 0)
            {
                return;
            }

            // Only ids that LibraryTargets returns are checked; none means nothing runs.
            List<HandlerUpdateChecker.Target> targets = HandlerUpdateChecker.LibraryTargets(gameIds);

            if (targets.Count == 0)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Updates are checked only when the hub reports online; any failure is logged,
                    // not raised.
                    if (await core.HubStatus.EnsureOnlineAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        await core.Updates.CheckAsync(targets, false, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn("update check after a handler reload failed", ex);
                }
            });
        }

        public void Dispose()
        {
            // Set first, so later RunAsync calls return at once.
            disposed = true;
            manager.HandlersChanged -= OnHandlersChanged;
            watcher?.Dispose();
            retry.Dispose();
        }
    }
}
