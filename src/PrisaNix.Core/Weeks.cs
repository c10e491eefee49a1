using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrisaNix.Core;

/// <summary>The one set of JSON options for config, usage, state cache, league and update files.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}

/// <summary>
/// A span of Unix seconds. A class rather than a record: UsageLog extends the live tail in place
/// and Prune tells the tail apart from an equal older span by reference.
/// </summary>
public sealed class PlayInterval
{
    public PlayInterval(long start, long end)
    {
        Start = start;
        End = end;
    }

    [JsonPropertyName("start")] public long Start { get; }
    [JsonPropertyName("end")] public long End { get; set; }
}

/// <summary>A league week as the server defines it: [Start, End) in Unix seconds, named by its Monday.</summary>
public sealed class WeekInfo
{
    const long WeekSeconds = 7 * 86_400L;

    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("start")] public long Start { get; set; }
    [JsonPropertyName("end")] public long End { get; set; }

    /// <summary>
    /// The week holding <paramref name="now"/>, reached by whole weeks forward from this one, so a
    /// cached week stays usable while the server cannot be reached.
    /// </summary>
    public WeekInfo ProjectTo(long now)
    {
        long weeks = now < End ? 0 : (now - Start) / WeekSeconds;
        if (weeks == 0) return this;
        // An id that is not a date cannot be moved; the projected start's own date names it then.
        DateTime monday = DateTime.TryParseExact(Id, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
            ? d.AddDays(7 * weeks)
            : DateTimeOffset.FromUnixTimeSeconds(Start + weeks * WeekSeconds).UtcDateTime;
        return new WeekInfo
        {
            Id = monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Start = Start + weeks * WeekSeconds,
            End = End + weeks * WeekSeconds,
        };
    }
}

/// <summary>Counts playtime for one week from recorded intervals and pauses.</summary>
public static class Counter
{
    /// <summary>
    /// Seconds of <paramref name="intervals"/> inside the week, less what <paramref name="pauses"/>
    /// cover. Overlapping spans count once, so a repeated or overlapping record never counts twice.
    /// </summary>
    public static long Counted(IEnumerable<PlayInterval> intervals, WeekInfo? week, IEnumerable<PlayInterval> pauses)
    {
        if (week is null) return 0;
        List<(long Start, long End)> played = Merge(intervals, week);
        List<(long Start, long End)> paused = Merge(pauses, week);
        long total = played.Sum(p => p.End - p.Start);
        // Both lists are merged, so each paused second is taken off at most once.
        foreach (var p in played)
            foreach (var q in paused)
                total -= Math.Max(0, Math.Min(p.End, q.End) - Math.Max(p.Start, q.Start));
        return total;
    }

    /// <summary>The spans clipped to the week, sorted, with overlapping and touching ones joined.</summary>
    static List<(long Start, long End)> Merge(IEnumerable<PlayInterval> spans, WeekInfo week)
    {
        var merged = new List<(long Start, long End)>();
        foreach (var (start, end) in spans
                     .Select(s => (Start: Math.Max(s.Start, week.Start), End: Math.Min(s.End, week.End)))
                     .Where(s => s.End > s.Start)
                     .OrderBy(s => s.Start))
        {
            if (merged.Count > 0 && start <= merged[^1].End)
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            else
                merged.Add((start, end));
        }
        return merged;
    }
}
