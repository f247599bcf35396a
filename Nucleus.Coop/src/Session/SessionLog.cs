using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Nucleus.Coop.Services.Session;

/// <summary>
/// The session's log ring. It takes the host's log lines, keeps the most recent ones and
/// pushes new lines out in small batches.
/// </summary>
internal sealed class SessionLog
{
    public const int Capacity = 500;
    private static readonly Regex PlayerPattern = new Regex(@"\b(?:player|instance)\s*#?\s*(\d{1,2})\b",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Checked in the order error, warning, success: "failed to finish" is an Error even though
    /// "finished" matches success.
    /// </summary>
    private static readonly Regex ErrorPattern = new Regex(@"\b(error|exception|failed|fail|crash(ed)?)\b",
        RegexOptions.IgnoreCase);
    private static readonly Regex WarningPattern = new Regex(@"\b(warning|could not|couldn't|cannot|can't|not found|missing|retry(ing)?|timed? ?out)\b",
        RegexOptions.IgnoreCase);
    private static readonly Regex SuccessPattern = new Regex(@"\b(success(fully)?|done|completed?|finished|ready|launched)\b",
        RegexOptions.IgnoreCase);

    private readonly IBridgeEvents events;
    private readonly object sync = new object();
    private readonly LinkedList<SessionLogEntry> buffer = new LinkedList<SessionLogEntry>();
    private readonly List<SessionLogEntry> pending = new List<SessionLogEntry>();
    private readonly Timer flushTimer;
    private long seq;
    private bool flushScheduled;

    public SessionLog(IBridgeEvents events)
    {
        this.events = events;
        // No due time yet, so the timer stays idle until Append arms it.
        flushTimer = new Timer(_ => Flush());
    }

    /// <summary>
    /// Connects to the host's log stream.
    /// </summary>
    public void Start()
    {
        // Replaces any existing hook; only one log receives lines at a time.
        GenericGameHandler.LogHook = Append;
    }

    /// <summary>
    /// Disconnects, and sends out whatever is still waiting to go out.
    /// </summary>
    public void Stop()
    {
        // Detaches only while the hook is still this log's, so a log started later keeps its
        // connection.
        if (Equals(GenericGameHandler.LogHook, (Action<string>)Append))
            GenericGameHandler.LogHook = null;
        Flush();
    }

    /// <summary>
    /// Empties the buffer; new lines arrive as usual afterwards.
    /// </summary>
    public void Clear()
    {
        // Pending lines are dropped too and never pushed; an armed timer then finds nothing to
        // send.
        lock (sync)
        {
            buffer.Clear();
            pending.Clear();
        }
    }

    /// <summary>
    /// What is currently known of the log, oldest first.
    /// </summary>
    public List<SessionLogEntry> Entries()
    {
        lock (sync)
            return buffer.ToList();
    }

    public void Append(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        var entry = Parse(text.Trim());
        lock (sync)
        {
            // Sequence numbers keep rising across Clear; blank lines take none.
            entry.Seq = ++seq;
            buffer.AddLast(entry);
            while (buffer.Count > Capacity)
                buffer.RemoveFirst();
            pending.Add(entry);
            // The first line after a push arms a 200 ms timer; lines arriving in the meantime join
            // the same batch.
            if (!flushScheduled)
            {
                flushScheduled = true;
                flushTimer.Change(200, Timeout.Infinite);
            }
        }
    }

    private void Flush()
    {
        List<SessionLogEntry> batch;
        lock (sync)
        {
            // Cleared before the empty check so the next Append always re-arms the timer.
            flushScheduled = false;
            if (pending.Count == 0)
                return;
            batch = pending.ToList();
            pending.Clear();
        }
        // Emitted outside the lock so listeners do not hold up Append.
        events.Emit(new SessionLogAppended { Entries = batch });
    }

    /// <summary>
    /// Works out how loud a line is and which player it mentions, if either can be told
    /// from its text.
    /// </summary>
    internal static SessionLogEntry Parse(string text)
    {
        var level = ErrorPattern.IsMatch(text)
            ? SessionLogLevel.Error
            : WarningPattern.IsMatch(text)
                ? SessionLogLevel.Warning
                : SuccessPattern.IsMatch(text) ? SessionLogLevel.Success : SessionLogLevel.Info;
        var mention = PlayerPattern.Match(text);
        int number;
        // One or two digits allow 1 to 99; "player 0" gives no player.
        int? player = mention.Success && int.TryParse(mention.Groups[1].Value, out number) && number > 0
            ? number
            : (int?)null;
        return new SessionLogEntry { At = DateTime.UtcNow, Level = level, PlayerNumber = player, Text = text };
    }
}
