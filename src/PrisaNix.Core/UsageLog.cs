using System.Text.Json.Serialization;

namespace PrisaNix.Core;

/// <summary>
/// The persistent play log: recorded play intervals, client-side pauses and per-week baselines.
/// </summary>
public sealed class UsageLog
{
    /// <summary>A gap longer than this between marks starts a new interval instead of extending the last one.</summary>
    public const long DefaultMaxGapSeconds = 15;

    /// <summary>Play older than this is dropped so usage.json cannot grow without bound.</summary>
    public const long KeepSeconds = 15 * 86_400L;

    /// <summary>
    /// Intervals and Pauses hold Unix-second spans, and later code treats the last Intervals entry
    /// as the live session.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("intervals")] public List<PlayInterval> Intervals { get; set; } = [];

    /// <summary>Recorded client-side pauses; their spans do not count as playtime.</summary>
    [JsonPropertyName("pauses")] public List<PlayInterval> Pauses { get; set; } = [];

    /// <summary>Per-week baseline (seconds), keyed by the week's start date (yyyy-MM-dd).</summary>
    [JsonPropertyName("offsets")] public Dictionary<string, long> Offsets { get; set; } = [];

    /// <summary>When accrual was paused, as a Unix timestamp, or null while not paused.</summary>
    [JsonPropertyName("pausedSince")] public long? PausedSince { get; set; }

    [JsonIgnore] public bool Paused => PausedSince is not null;

    /// <summary>
    /// A negative stored baseline reads as 0.
    /// </summary>
    public long OffsetFor(string? weekId) =>
        weekId is not null && Offsets.TryGetValue(weekId, out long offset) ? Math.Max(0, offset) : 0;

    /// <summary>
    /// Raise a week's baseline if the new value is higher, pruning baselines for weeks more than
    /// two weeks before it so the file stays small. Returns true when anything changed.
    /// </summary>
    public bool SetOffset(string? weekId, long offset)
    {
        // Without a week id nothing changes, not even pruning.
        if (string.IsNullOrEmpty(weekId)) return false;
        bool changed = false;
        // Pruning only runs when the id parses as a date. Other keys are compared ordinally
        // against the cutoff, so a non-date key can also be removed.
        if (DateTime.TryParseExact(weekId, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime monday))
        {
            // lexical order equals chronological order for ISO dates
            string cutoff = monday.AddDays(-14).ToString("yyyy-MM-dd");
            // ToList takes a snapshot of the keys first, because removing from a dictionary while
            // enumerating its keys throws.
            foreach (string old in Offsets.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).ToList())
            {
                Offsets.Remove(old);
                changed = true;
            }
        }
        // Baselines only ever rise. A lower or equal value leaves the entry as it is.
        if (offset > OffsetFor(weekId)) { Offsets[weekId] = offset; changed = true; }
        return changed;
    }

    /// <summary>Stop accruing and remember the moment. No-op if already paused.</summary>
    public bool Pause(long now)
    {
        if (PausedSince is not null) return false;
        PausedSince = now;
        return true;
    }

    /// <summary>
    /// Close the pause, recording the paused span so counting and upload stop treating it as
    /// playtime. No-op if not paused.
    /// </summary>
    public bool Resume(long now)
    {
        if (PausedSince is not { } pausedSince) return false;
        // A clock that moved backward, or a resume in the same second as the pause, records no
        // zero or negative span.
        if (now > pausedSince)
            Pauses.Add(new PlayInterval(pausedSince, now));
        PausedSince = null;
        return true;
    }

    /// <summary>
    /// Client-side pauses: the recorded ones plus, while currently paused, the open span up to now.
    /// </summary>
    public IEnumerable<PlayInterval> PausesAt(long now) =>
        PausedSince is not { } s || now <= s ? Pauses : Pauses.Append(new PlayInterval(s, now));

    /// <summary>
    /// Close the open interval at the last observed input, so idle time does not count as
    /// playtime. Returns true if the tail changed.
    /// </summary>
    public bool TrimIdle(long lastInput)
    {
        // Example: a tail of [100,160] with last input at 130 becomes [100,130]. With last input
        // at 90 the tail is removed.
        if (Intervals.Count == 0) return false;
        PlayInterval tail = Intervals[^1];
        if (tail.End <= lastInput) return false;
        tail.End = Math.Max(tail.Start, lastInput);
        // An interval that never saw input at all is not playtime.
        if (tail.End <= tail.Start) Intervals.RemoveAt(Intervals.Count - 1);
        return true;
    }

    /// <summary>
    /// Seconds of this log that count as playtime for <paramref name="week"/> at time <paramref name="now"/>,
    /// excluding recorded and open client-side pauses.
    /// </summary>
    /// <param name="lastInput">
    /// When the user last gave input, as a Unix timestamp. The trailing interval is capped at it
    /// for this count without changing the log. Null leaves the figure uncapped.
    /// </param>
    public long Counted(WeekInfo? week, long now, long? lastInput = null)
    {
        IEnumerable<PlayInterval> intervals = Intervals;
        // Example: intervals [0,50] and [100,160] with input at 130 count as [0,50] and [100,130].
        // The log itself is left untouched.
        if (lastInput is { } input && Intervals.Count > 0 && Intervals[^1].End > input)
        {
            List<PlayInterval> capped = Intervals.Take(Intervals.Count - 1).ToList();
            PlayInterval tail = Intervals[^1];
            if (input > tail.Start) capped.Add(new PlayInterval(tail.Start, input));
            intervals = capped;
        }
        return Counter.Counted(intervals, week, PausesAt(now));
    }

    /// <summary>
    /// Extend the last interval to <paramref name="now"/> if it is close enough, otherwise start a
    /// new one. Returns true when the log changed.
    /// </summary>
    public bool Mark(long now, long maxGap = DefaultMaxGapSeconds)
    {
        if (Intervals.Count > 0)
        {
            PlayInterval last = Intervals[^1];
            // Exact repeats of the current end are a no-op.
            if (now >= last.End && now - last.End <= maxGap)
            {
                if (now == last.End) return false;
                last.End = now;
                return true;
            }
            // A timestamp earlier than the current interval, for example after a clock step back,
            // starts a separate interval rather than editing past ones.
            if (now >= last.Start && now < last.End) return false;   // already inside; nothing to change
        }
        Intervals.Add(new PlayInterval(now, now));
        return true;
    }

    /// <summary>Drop intervals and recorded pauses that end before the retention cutoff, and empty ones.</summary>
    public bool Prune(long now, long keepSeconds = KeepSeconds)
    {
        int before = Intervals.Count;
        long cutoff = now - keepSeconds;
        PlayInterval? last = Intervals.Count > 0 ? Intervals[^1] : null;
        // The newest interval survives being zero-length: it is the start of a live session the
        // caller may extend with Mark. Any older empty interval, like any empty pause, goes.
        Intervals.RemoveAll(i => i.End < cutoff || (i.End <= i.Start && i != last));
        int beforePauses = Pauses.Count;
        Pauses.RemoveAll(i => i.End < cutoff || i.End <= i.Start);
        return Intervals.Count != before || Pauses.Count != beforePauses;
    }
}
