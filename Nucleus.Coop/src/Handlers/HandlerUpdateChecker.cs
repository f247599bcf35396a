using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Library;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.Generic;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>Looks for newer handler versions on the hub and keeps the library's update markers up to date.</summary>
    public sealed class HandlerUpdateChecker
    {
        private readonly HubClient hub;
        private readonly HubStatus status;
        private readonly UiDispatcher ui;
        private readonly LibraryNotifier notifier;
        /// <summary>
        /// Keyed by game GUID, ignoring case. Only versions of 0 or more are stored, so a missing
        /// entry means the game was not checked yet or got no usable answer.
        /// </summary>
        private readonly Dictionary<string, int> latestVersions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public HandlerUpdateChecker(HubClient hub, HubStatus status, UiDispatcher ui, LibraryNotifier notifier)
        {
            this.hub = hub;
            this.status = status;
            this.ui = ui;
            this.notifier = notifier;
        }

        /// <summary>The newest version the hub has for the game; null if not checked yet.</summary>
        public int? LatestVersion(string gameId)
        {
            return latestVersions.TryGetValue(gameId, out var version) ? version : (int?)null;
        }

        /// <summary>Remembers a version another hub exchange already fetched.</summary>
        public void SetLatestVersion(string gameId, int version)
        {
            // Negative versions, such as the -1 for nothing published, are ignored so they never
            // overwrite a known version.
            if (version >= 0)
                latestVersions[gameId] = version;
        }

        /// <summary>What is worth asking the hub: handlers installed from it, that opted into update checks.</summary>
        public static List<Target> LibraryTargets(IEnumerable<string> onlyGameIds = null)
        {
            // Null means every game in the library. An empty list yields no targets.
            var only = onlyGameIds == null
                ? null
                : new HashSet<string>(onlyGameIds, StringComparer.OrdinalIgnoreCase);

            var targets = new List<Target>();
            // ToList walks a copy, so changes to the library during the loop do not affect it.
            foreach (var info in GameManager.Instance.User.Games.ToList())
            {
                var game = info.Game;
                if (game == null || only != null && !only.Contains(game.GUID))
                    continue;
                // Skips games that opted out, carry a negative handler version, or have an id
                // GetHandlerAsync would reject without asking.
                if (!game.MetaInfo.CheckUpdate || game.Hub.Handler.Version < 0 ||
                    !HubClient.IsValidHubId(game.Hub.Handler.Id))
                    continue;

                targets.Add(new Target
                {
                    GameId = game.GUID,
                    HandlerId = game.Hub.Handler.Id,
                    Version = game.Hub.Handler.Version,
                });
            }
            return targets;
        }

        /// <summary>Asks the hub about the given games and flags the ones with something new available.</summary>
        /// <returns>How many games changed their update state.</returns>
        public async Task<int> CheckAsync(IReadOnlyList<Target> targets, bool throwWhenOffline, CancellationToken cancellationToken)
        {
            // With no targets the hub is not asked and no online or offline state is reported.
            if (targets.Count == 0)
                return 0;

            var results = new Dictionary<Target, int>();
            Exception lastError = null;

            // At most four hub requests are in flight at once.
            using (var slots = new SemaphoreSlim(4, 4))
            {
                await Task.WhenAll(targets.Select(async target =>
                {
                    // The wait sits outside the try, so a cancelled wait never releases a slot it
                    // did not take.
                    await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // A null answer (unknown id or not a catalog entry) is stored as -1 and
                        // still counts as an answer.
                        var current = await hub.GetHandlerAsync(target.HandlerId, cancellationToken).ConfigureAwait(false);
                        lock (results)
                            results[target] = current?.Version ?? -1;
                    }
                    catch (HubUnavailableException e)
                    {
                        // Only hub outages are absorbed. Any other exception, including
                        // cancellation, faults WhenAll and propagates.
                        lastError = e;
                    }
                    finally
                    {
                        slots.Release();
                    }
                })).ConfigureAwait(false);
            }

            // Offline only when no target got an answer. With 5 targets of which 4 fail and 1
            // answers, the hub is reported online and the 4 failures are left out of Apply.
            if (results.Count == 0 && lastError != null)
            {
                status.Report(false);
                if (throwWhenOffline)
                    throw lastError;
                return 0;
            }
            status.Report(true);

            // Game state lives on the UI thread.
            var changed = await ui.InvokeAsync(() => Apply(results)).ConfigureAwait(false);
            if (changed.Count > 0)
            {
                ServiceLog.Info("handler update state of " + string.Join(", ", changed));
                notifier.GamesChanged(changed);
            }
            return changed.Count;
        }

        /// <summary>
        /// Runs on the UI thread. Returns the GUIDs whose update flag or remembered latest version
        /// changed.
        /// </summary>
        private List<string> Apply(Dictionary<Target, int> results)
        {
            var changed = new List<string>();
            foreach (var pair in results)
            {
                var target = pair.Key;
                // The game may have been removed since the request went out.
                if (!GameManager.Instance.Games.TryGetValue(target.GameId, out var game))
                    continue;
                // The game was updated meanwhile, so what the hub says about it is stale.
                if (game.Hub.Handler.Version != target.Version || !game.MetaInfo.CheckUpdate)
                    continue;

                var before = LatestVersion(game.GUID);
                // An answer of -1 keeps the remembered version, and available becomes false.
                if (pair.Value >= 0)
                    latestVersions[game.GUID] = pair.Value;

                // Installed 3 with hub 5 gives true. Hub 3 or -1 gives false.
                var available = pair.Value > target.Version;
                // A game is reported only when its flag or its remembered latest version actually
                // changed.
                if (game.UpdateAvailable == available && before == LatestVersion(game.GUID))
                    continue;

                game.UpdateAvailable = available;
                changed.Add(game.GUID);
            }
            return changed;
        }

        /// <summary>What to ask the hub: a handler the user installed from it, and the version they have.</summary>
        public sealed class Target
        {
            public string GameId { get; set; } = "";
            public string HandlerId { get; set; } = "";
            public int Version { get; set; }
        }
    }
}
