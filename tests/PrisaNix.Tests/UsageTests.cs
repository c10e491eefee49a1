/*
 * Tests for local usage tracking and updates. UsageLog is covered for marking ticks into
 * intervals, pauses, idle trimming, pruning and per-week offsets. Counter is covered for clipping
 * to a week. WeekInfo is covered for projecting forward. JsonFile is covered for saving, loading
 * and setting aside a corrupt file. Also tested: update version comparison, download link
 * resolution, and downloads that are kept only when size and checksum match.
 */
using System.Net;
using System.Net.Http;
using PrisaNix.Core;

namespace PrisaNix.Tests;

public class UsageTests
{
    // Monday 2026-12-14 00:00 UTC
    const long Monday = 1797206400;
    /// <summary>
    /// 604800 is seven days of 86400 seconds.
    /// </summary>
    static readonly WeekInfo Week = new() { Id = "2026-12-14", Start = Monday, End = Monday + 604800 };

    [Fact]
    public void Marks_ticks_into_intervals_and_counts_the_week_without_pauses_or_idle_tail()
    {
        var log = new UsageLog();
        Assert.True(log.Mark(Monday + 100));
        // A 10-second gap extends the interval, the 90-second jump below starts a new one, and the
        // 15-second steps after it extend again to 260.
        Assert.True(log.Mark(Monday + 110));          // within the gap: extends
        Assert.False(log.Mark(Monday + 110));         // exact repeat: no change
        Assert.True(log.Mark(Monday + 200));          // past the gap: a new interval
        for (long t = Monday + 215; t <= Monday + 260; t += 15) log.Mark(t);
        Assert.Equal(2, log.Intervals.Count);
        // Counted is [100,110] = 10 plus [200,260] = 60.
        Assert.Equal(10 + 60, log.Counted(Week, Monday + 300));

        // The tail is capped at the last input for the count only.
        Assert.Equal(10 + 30, log.Counted(Week, Monday + 300, lastInput: Monday + 230));
        Assert.Equal(Monday + 260, log.Intervals[^1].End);

        log.Pause(Monday + 240);
        // The open pause from 240 drops 240–260, leaving 200–240 = 40 for the second interval.
        Assert.Equal(10 + 40, log.Counted(Week, Monday + 300));   // open pause counts up to now
        log.Resume(Monday + 250);
        // The closed pause is 240–250, so 60 − 10 = 50.
        Assert.Equal(10 + 50, log.Counted(Week, Monday + 300));

        // Trimming to the last input at 230 shortens the stored end of [200,260].
        Assert.True(log.TrimIdle(Monday + 230));
        Assert.Equal(Monday + 230, log.Intervals[^1].End);
        Assert.True(log.TrimIdle(Monday + 150));   // no input at all in the tail: it goes
        Assert.Single(log.Intervals);
    }

    [Fact]
    public void Counter_clips_to_the_week_and_counts_overlaps_once()
    {
        // The first span is clipped to Monday, giving [0,50] after Monday; joined with [20,80] the
        // union is 80 seconds. The pauses join to [60,75] = 15. The last span keeps only its 10
        // seconds before the week ends.
        var spans = new[] { new PlayInterval(Monday - 50, Monday + 50), new PlayInterval(Monday + 20, Monday + 80), new PlayInterval(Week.End - 10, Week.End + 90) };
        var pauses = new[] { new PlayInterval(Monday + 60, Monday + 70), new PlayInterval(Monday + 65, Monday + 75) };
        Assert.Equal(80 - 15 + 10, Counter.Counted(spans, Week, pauses));
        // With no week nothing is counted.
        Assert.Equal(0, Counter.Counted(spans, null, pauses));
    }

    [Fact]
    public void Prune_drops_old_and_empty_spans_but_keeps_the_live_tail()
    {
        var log = new UsageLog();
        log.Intervals.AddRange([new PlayInterval(100, 200), new PlayInterval(5000, 5000), new PlayInterval(9000, 9000)]);
        log.Pauses.Add(new PlayInterval(150, 160));
        // The cutoff is 10000 − 1000 = 9000. [100,200] and its pause drop, the empty span at 5000
        // drops, and the empty last span at 9000 stays.
        Assert.True(log.Prune(now: 10_000, keepSeconds: 1000));
        Assert.Equal(9000, Assert.Single(log.Intervals).Start);
        Assert.Empty(log.Pauses);
    }

    [Fact]
    public void Offsets_only_rise_and_old_weeks_are_pruned()
    {
        var log = new UsageLog();
        Assert.True(log.SetOffset("2026-11-23", 50));
        Assert.True(log.SetOffset("2026-12-14", 300));
        // A lower offset for the same week is refused and the stored 300 remains.
        Assert.False(log.SetOffset("2026-12-14", 200));
        Assert.Equal(300, log.OffsetFor("2026-12-14"));
        Assert.False(log.Offsets.ContainsKey("2026-11-23"));   // more than two weeks before
        // A null week id is refused.
        Assert.False(log.SetOffset(null, 10));
    }

    [Fact]
    public void A_cached_week_projects_forward_by_whole_weeks()
    {
        // A moment inside the cached week returns the same instance.
        Assert.Same(Week, Week.ProjectTo(Monday + 10));
        // Three whole weeks after 14 December is 4 January, with start and end moved by 3 and 4
        // weeks.
        WeekInfo later = Week.ProjectTo(Monday + 3 * 604800 + 5);
        Assert.Equal("2027-01-04", later.Id);
        Assert.Equal(Monday + 3 * 604800, later.Start);
        Assert.Equal(Monday + 4 * 604800, later.End);
    }

    [Fact]
    public void Json_files_round_trip_and_a_corrupt_one_is_set_aside()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "usage.json");
        var log = new UsageLog();
        log.Mark(100);
        log.Mark(110);
        log.Pause(120);
        JsonFile.Save(path, log);
        Assert.Contains("\"intervals\"", File.ReadAllText(path));
        UsageLog back = JsonFile.LoadOrNew<UsageLog>(path);
        Assert.Equal((100, 110), (back.Intervals[0].Start, back.Intervals[0].End));
        // An open pause round-trips as PausedSince.
        Assert.Equal(120, back.PausedSince);

        File.WriteAllText(path, "{ not json");
        // A corrupt file loads as a fresh log and is renamed with a .bad- suffix.
        Assert.Empty(JsonFile.LoadOrNew<UsageLog>(path).Intervals);
        Assert.Single(Directory.GetFiles(dir, "usage.json.bad-*"));
        Assert.Null(JsonFile.LoadOrNull<StateResponse>(Path.Combine(dir, "missing.json")));
    }

    [Fact]
    public void Update_versions_and_links_are_checked()
    {
        // A leading v is accepted. 1.2.0+7 is not newer than 1.2, and text that is not a version
        // is never newer.
        Assert.True(UpdateCheck.IsNewer("v1.2.1", "1.2.0"));
        Assert.False(UpdateCheck.IsNewer("1.2.0+7", "1.2"));
        Assert.False(UpdateCheck.IsNewer("soon", "1.2.0"));
        // A relative link resolves against the manifest URL; another host or plain http gives
        // null.
        Assert.Equal("https://prisanix.example/app/Setup.exe", UpdateCheck.ResolveDownload(UpdateCheck.ManifestUrl, "Setup.exe")?.AbsoluteUri);
        Assert.Null(UpdateCheck.ResolveDownload(UpdateCheck.ManifestUrl, "https://evilprisanix.example/Setup.exe"));
        Assert.Null(UpdateCheck.ResolveDownload(UpdateCheck.ManifestUrl, "http://prisanix.example/Setup.exe"));
    }

    [Fact]
    public async Task Downloads_are_kept_only_when_size_and_checksum_match()
    {
        byte[] package = [1, 2, 3, 4, 5];
        string sha = UpdateCheck.Sha256Hex(new MemoryStream(package));
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) });
        using var client = new UpdateClient("test", UpdateCheck.ManifestUrl, handler);
        string dest = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        var reported = new List<double>();

        Assert.Null(await client.DownloadAsync(new UpdateInfo { Url = "Setup.exe", Sha256 = sha, Size = 5 }, dest, new SyncProgress(reported)));
        Assert.Equal(package, File.ReadAllBytes(dest));
        // The last progress report is 1.0 on a complete download.
        Assert.Equal(1.0, reported[^1]);

        // Progress is optional here; a wrong size fails with a message starting as shown.
        Assert.StartsWith("download size mismatch", await client.DownloadAsync(new UpdateInfo { Url = "Setup.exe", Sha256 = sha, Size = 6 }, dest + "2"));
        Assert.Equal("download checksum mismatch", await client.DownloadAsync(new UpdateInfo { Url = "Setup.exe", Sha256 = new string('a', 64) }, dest + "3"));
        // After a checksum failure neither the file nor its .part remains.
        Assert.False(File.Exists(dest + "3") || File.Exists(dest + "3.part"));
        int requests = handler.Seen.Count;
        Assert.NotNull(await client.DownloadAsync(new UpdateInfo { Url = "https://elsewhere.example/Setup.exe", Sha256 = sha }, dest + "4"));
        Assert.Equal(requests, handler.Seen.Count);   // an off-host link is never fetched
    }

    /// <summary>Progress&lt;T&gt; posts to a context; this records at once.</summary>
    sealed class SyncProgress(List<double> into) : IProgress<double>
    {
        public void Report(double value) => into.Add(value);
    }
}
