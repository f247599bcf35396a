/*
 * Keeps a capped, lock-guarded list of app notices and one pending launch-failure report, and
 * raises a NoticesChanged event when the list changes. Reads and writes of the list, the id
 * counter and the report all happen under one lock. Logging and event emission run after that lock
 * is released. Callers get copies of notices, so changes to a returned notice don't reach the
 * board. Add skips repeats of a notice still shown and trims the oldest entries, Dismiss removes
 * by id, and the report is handed out once by TakeLaunchFailure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop.Services.Notices
{
    internal sealed class NoticeBoard : INoticesService
    {
        /// <summary>
        /// Cap on stored notices; when Add pushes the count past it, the oldest entries at the
        /// front of the list are dropped.
        /// </summary>
        public const int MaxNotices = 20;

        private readonly IBridgeEvents events;
        /// <summary>
        /// The one lock guarding notices, lastId and launchFailure.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<AppNotice> notices = new List<AppNotice>();
        /// <summary>
        /// Last id handed out; ids start at "1" and only grow, so a dismissed or trimmed id is not
        /// handed out again by this board.
        /// </summary>
        private long lastId;
        /// <summary>
        /// Pending launch-failure report, null when none is waiting.
        /// </summary>
        private string launchFailure;

        public NoticeBoard(IBridgeEvents events)
        {
            this.events = events;
        }

        public List<AppNotice> List()
        {
            lock (gate)
            {
                // Copies are made inside the lock, so the caller gets a snapshot that later Add or
                // Dismiss calls don't alter.
                return notices.Select(Copy).ToList();
            }
        }

        public void Dismiss(DismissNoticeRequest request)
        {
            int remaining;
            lock (gate)
            {
                // An unknown or already dismissed id changes nothing, so no event is raised.
                if (notices.RemoveAll(n => n.Id == request.Id) == 0) return;
                remaining = notices.Count;
            }

            // Raised after the lock is released, carrying the count taken inside it.
            events.Emit(new NoticesChanged { Count = remaining });
        }

        public AppNotice Add(NoticeLevel level, NoticeSource source, string title, string message)
        {
            AppNotice notice;
            int remaining;
            lock (gate)
            {
                // An identical notice still shown is not added again.
                AppNotice same = notices.FirstOrDefault(n =>
                    n.Level == level && n.Source == source && n.Title == title && n.Message == message);
                // The caller gets the existing notice with its original id and time; no log line
                // and no event follow.
                if (same != null) return Copy(same);

                notice = new AppNotice
                {
                    Id = (++lastId).ToString(CultureInfo.InvariantCulture),
                    Level = level,
                    Source = source,
                    Title = title,
                    Message = message,
                    At = DateTime.UtcNow,
                };
                notices.Add(notice);
                // Example: with 20 stored, a 21st notice removes one entry at index 0, the oldest.
                if (notices.Count > MaxNotices)
                {
                    notices.RemoveRange(0, notices.Count - MaxNotices);
                }

                remaining = notices.Count;
            }

            // Only the first line goes to the log: a message "a\nb" logs "a".
            string firstLine = (message.Split('\n').FirstOrDefault() ?? "").Trim();
            ServiceLog.Warn($"notice ({source}, {level}): {title}: {firstLine}");

            events.Emit(new NoticesChanged { Count = remaining });
            return Copy(notice);
        }

        public void SetLaunchFailure(string report)
        {
            lock (gate)
            {
                // Replaces any report not yet taken; passing null clears it.
                launchFailure = report;
            }
        }

        /// <summary>The session screen shows the report exactly once.</summary>
        public string TakeLaunchFailure()
        {
            lock (gate)
            {
                string report = launchFailure;
                // Clearing it makes a second call return null until SetLaunchFailure stores a new
                // report.
                launchFailure = null;
                return report;
            }
        }

        /// <summary>
        /// Field-by-field copy, so callers never hold the stored instance.
        /// </summary>
        private static AppNotice Copy(AppNotice n)
        {
            return new AppNotice
            {
                Id = n.Id,
                Level = n.Level,
                Source = n.Source,
                Title = n.Title,
                Message = n.Message,
                At = n.At,
            };
        }
    }
}
