using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop.Search;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// The two folder-search shapes over <see cref="GameAutoSearch"/>, behind
    /// one funnel.
    ///
    /// Both shapes return <i>candidates</i>; neither adds a game or its
    /// artwork. Progress is forwarded as bridge events, throttled by
    /// <see cref="ThrottledProgress"/>.
    /// </summary>
    internal static class FolderSearch
    {
        /// <summary>
        /// The longest search id a client may send.
        /// </summary>
        public const int MaxSearchIdLength = 64;

        /// <summary>
        /// Runs <paramref name="search"/>, forwards its progress as
        /// <see cref="FolderSearchProgress"/>, and maps the candidates to DTOs.
        ///
        /// The search is for one game when <paramref name="single"/> is set,
        /// otherwise it is for all <paramref name="handlers"/>.
        /// </summary>
        public static async Task<FolderSearchResult> RunAsync(GameAutoSearch search, IBridgeEvents events,
            string searchId,
            IReadOnlyCollection<GenericGameInfo> handlers, IReadOnlyCollection<(string game, string path)> library,
            GenericGameInfo single, CancellationToken cancellationToken)
        {
            // Counted before the search starts, so FoldersSearched reflects the folders as they
            // were at the start.
            int folderCount = search.ExistingFolders.Count;
            var progress = new ThrottledProgress(events, searchId);

            List<AutoSearchCandidate> candidates;
            if (single != null)
            {
                // FindAsync marks nothing as in the library, so the loop below sets InLibrary for
                // the single case.
                var found = await search.FindAsync(single, progress, cancellationToken).ConfigureAwait(false);
                candidates = new List<AutoSearchCandidate>();
                if (found != null)
                {
                    candidates.Add(found);
                }

                foreach (var candidate in candidates)
                {
                    // This uses the same rule as ToCandidates: the executable path or the game id,
                    // ignoring case.
                    candidate.InLibrary = library.Any(l =>
                        string.Equals(l.path, candidate.ExecutablePath, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(l.game, candidate.GameId, System.StringComparison.OrdinalIgnoreCase));
                }
            }
            else
            {
                candidates = await search.SearchAsync(handlers, library, progress, cancellationToken).ConfigureAwait(false);
            }

            // A search cancelled late throws here, so it neither emits the 100% event nor returns
            // a partial result.
            cancellationToken.ThrowIfCancellationRequested();

            // Finish goes after the cancellation check, so 100% is only sent for a search that
            // completed.
            progress.Finish(candidates.Count);
            return new FolderSearchResult
            {
                Candidates = candidates.Select(ToDto).ToList(),
                FoldersSearched = folderCount
            };
        }

        public static FolderSearchCandidate ToDto(AutoSearchCandidate c)
        {
            return new FolderSearchCandidate
            {
                GameId = c.GameId,
                GameName = c.GameName,
                HandlerFile = c.HandlerFile,
                ExecutablePath = c.ExecutablePath,
                InstallFolder = c.InstallFolder,
                InLibrary = c.InLibrary
            };
        }

        /// <summary>
        /// Forwards <see cref="GameSearchProgress"/> reports as events. A
        /// report with the same percentage as the last one is dropped when it
        /// comes within <see cref="IntervalMs"/>; reports stop at 99% and the
        /// 100% event is <see cref="Finish"/>'s.
        /// </summary>
        internal sealed class ThrottledProgress : System.IProgress<GameSearchProgress>
        {
            /// <summary>
            /// How long an unchanged percentage is held back.
            /// </summary>
            public const int IntervalMs = 150;

            private readonly IBridgeEvents events;
            private readonly string searchId;
            private readonly System.Func<System.DateTime> clock;
            private readonly object gate = new object();
            /// <summary>
            /// MinValue and -1 make the first report always pass the throttle.
            /// </summary>
            private System.DateTime last = System.DateTime.MinValue;
            private int lastPercent = -1;
            private bool finished;

            public ThrottledProgress(IBridgeEvents events, string searchId, System.Func<System.DateTime> clock = null)
            {
                this.events = events;
                this.searchId = searchId;
                // The clock can be injected, which lets the 150 ms window be tested without
                // waiting.
                this.clock = clock ?? (() => System.DateTime.UtcNow);
            }

            public void Report(GameSearchProgress value)
            {
                if (value == null)
                {
                    return;
                }

                // Reports may arrive from the search's worker thread. The lock also orders them
                // against Finish, so no progress event can follow the 100% event.
                lock (gate)
                {
                    var now = this.clock();
                    // The value is clamped to 0..99: a report of 100 or 120 is sent as 99, and -5
                    // as 0. Only Finish sends 100.
                    int percent = System.Math.Max(0, System.Math.Min(99, value.Percent));
                    // A changed percentage always goes through. An unchanged one is dropped if it
                    // comes less than 150 ms after the last event. Everything is dropped after
                    // Finish.
                    if (finished || (percent == lastPercent && (now - last).TotalMilliseconds < IntervalMs))
                    {
                        return;
                    }

                    last = now;
                    lastPercent = percent;
                    events.Emit(new FolderSearchProgress
                    {
                        SearchId = searchId,
                        Percent = percent,
                        CurrentFolder = value.CurrentFolder,
                        Found = value.Found
                    });
                }
            }

            /// <summary>
            /// Emits the final 100% event once; later reports are dropped.
            /// </summary>
            public void Finish(int found)
            {
                lock (gate)
                {
                    // A second Finish is a no-op, so only one 100% event is ever sent.
                    if (finished)
                    {
                        return;
                    }

                    finished = true;
                    events.Emit(new FolderSearchProgress { SearchId = searchId, Percent = 100, Found = found });
                }
            }
        }
    }
}
