using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services.Session
{
    // Builds the SessionSummary a queued session reports when it ends: which players and
    // devices were in it, and the session's errors (capped so a noisy session cannot
    // produce an unbounded payload).
    internal static class SessionSummaryBuilder
    {
        /// <summary>
        /// With 35 error entries, Errors holds the first 20 and ErrorCount is 35.
        /// </summary>
        public const int MaxErrors = 20;

        // Shapes the player roster: each committed slot with its catalogued devices --
        // looked up from the setup snapshot by id (devices unplugged since the session set
        // up are dropped) -- and its guests, so completion reports who was actually playing.
        public static List<SessionSummaryPlayer> Players(SetupSnapshot snapshot)
        {
            var devices = new Dictionary<string, SetupDevice>();
            foreach (SetupDevice d in snapshot.Devices)
            {
                // Duplicate ids keep the first device in snapshot order; an unguarded Add would
                // throw on the second one.
                if (!devices.ContainsKey(d.Id))
                {
                    devices.Add(d.Id, d);
                }
            }

            // Returns null for an id absent from the snapshot; the Where below removes those.
            SessionSummaryDevice MakeDevice(string id, bool guest)
                => devices.TryGetValue(id, out SetupDevice d)
                    ? new SessionSummaryDevice { Kind = d.Kind, Name = d.Name, Guest = guest }
                    : null;
            // Players come out by Number. Within each player, own devices come before guest
            // devices, each group in its id order.
            return snapshot.Players
                .OrderBy(p => p.Number)
                .Select(p => new SessionSummaryPlayer
                {
                    Number = p.Number,
                    Nickname = string.IsNullOrWhiteSpace(p.Nickname) ? null : p.Nickname,
                    ScreenIndex = p.ScreenIndex,
                    Devices = p.DeviceIds.Select(id => MakeDevice(id, false))
                        .Concat(p.GuestDeviceIds.Select(id => MakeDevice(id, true)))
                        .Where(d => d != null).ToList()
                })
                .ToList();
        }

        // Builds the summary from a session's timing, player list and log: error entries
        // in log order, the error list capped at MaxErrors with ErrorCount always the full
        // count, EndedAt clamped so it never precedes StartedAt.
        public static SessionSummary Build(
            string gameId,
            string gameName,
            DateTime startedAt,
            DateTime endedAt,
            bool launched,
            IEnumerable<SessionSummaryPlayer> players,
            string error,
            IEnumerable<SessionLogEntry> log)
        {
            // Materialized once so Take and Count see the same entries and the log is enumerated
            // only once.
            var problems = log.Where(e => e.Level == SessionLogLevel.Error).ToList();
            // Blank or whitespace-only error text is reported as null, the same as blank
            // nicknames.
            return new SessionSummary
            {
                GameId = gameId,
                GameName = gameName,
                StartedAt = startedAt,
                EndedAt = endedAt < startedAt ? startedAt : endedAt,
                Launched = launched,
                Players = players.ToList(),
                Error = string.IsNullOrWhiteSpace(error) ? null : error,
                Errors = problems.Take(MaxErrors).ToList(),
                ErrorCount = problems.Count
            };
        }
    }
}
