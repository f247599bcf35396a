/*
 * Batches library change notices so that many calls become one LibraryChanged event. GamesChanged
 * adds ids and Everything asks for a full refresh. The first of these after a flush arms a
 * one-shot timer, and later calls only add to the batch. When the timer fires, Flush takes a
 * snapshot and clears the batch under the lock, then emits outside it. An empty GameIds list means
 * every game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Coalesces library.changed, whose names are the bridge contract's.
    ///
    /// Game ids reported within a short delay are sent together as one event. A request for
    /// everything is sent as an event with no ids.
    /// </summary>
    public sealed class LibraryNotifier : IDisposable
    {
        private readonly IBridgeEvents events;
        private readonly TimeSpan delay;
        private readonly object gate = new object();
        /// <summary>
        /// Case-insensitive, so "abc" and "ABC" are sent as a single id.
        /// </summary>
        private readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer timer;
        private bool everything;
        private bool scheduled;

        public LibraryNotifier(IBridgeEvents events, TimeSpan? delay = null)
        {
            this.events = events;
            this.delay = delay ?? TimeSpan.FromMilliseconds(250);
            // The timer starts disarmed; Schedule arms it once per batch.
            timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void GamesChanged(params string[] gameIds)
        {
            GamesChanged((IEnumerable<string>)gameIds);
        }

        public void GamesChanged(IEnumerable<string> gameIds)
        {
            lock (gate)
            {
                // Null and empty ids are dropped; a call made only of such ids still schedules a
                // flush, which then finds nothing and returns without emitting.
                foreach (string id in gameIds.Where(i => !string.IsNullOrEmpty(i)))
                {
                    pending.Add(id);
                }
                Schedule();
            }
        }

        public void Everything()
        {
            lock (gate)
            {
                everything = true;
                Schedule();
            }
        }

        public void Flush()
        {
            List<string> ids;
            lock (gate)
            {
                // Clearing this first lets a call that arrives during the emit below arm the timer
                // again for a new batch.
                scheduled = false;
                if (!everything && pending.Count == 0)
                {
                    return;
                }
                // A full refresh overrides pending ids: ids A and B followed by Everything produce
                // one event with an empty list.
                ids = everything ? new List<string>() : pending.ToList();
                everything = false;
                pending.Clear();
            }

            try
            {
                // Emitting outside the lock means a slow Emit doesn't block callers; if it fails,
                // the batch has already been cleared and isn't resent.
                events.Emit(new LibraryChanged { GameIds = ids });
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("library.changed could not be sent", ex);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        private void Schedule()
        {
            if (!scheduled)
            {
                scheduled = true;
                // An infinite period makes the timer fire once; the next batch re-arms it.
                timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
