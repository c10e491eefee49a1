using System.Text.Json.Serialization;

namespace PrisaNix.Core;

/// <summary>Short texts for the bar, the tray and the locked notice.</summary>
public static class TimeText
{
    /// <summary>"2d 4h", "2h 05m", "14m" or "40s"; never negative.</summary>
    public static string Duration(long seconds)
    {
        long s = Math.Max(0, seconds);
        if (s >= 86_400) return $"{s / 86_400}d {s % 86_400 / 3600}h";
        if (s >= 3600) return $"{s / 3600}h {s % 3600 / 60:00}m";
        if (s >= 60) return $"{s / 60}m";
        return $"{s}s";
    }

    public static string UntilReset(WeekInfo week, long now) => Duration(week.End - now);
}

public static class Rules
{
    /// <summary>A usable player name: 1 to 32 letters, digits, spaces, '-', '_' or '.'.</summary>
    public static bool IsPlayer(string? who) =>
        !string.IsNullOrWhiteSpace(who) && who!.Length <= 32
        && who.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.');
}

/// <summary>
/// Keeps the game folder to the game's own install folder: every process started from inside it
/// counts as the game and may be killed at the cap.
/// </summary>
public static class GameFolderGuard
{
    /// <summary>
    /// False for a filesystem root, a forbidden folder itself, or anything inside a forbidden tree.
    /// Paths are compared in full, case-insensitively, trailing separators ignored.
    /// </summary>
    public static bool IsSafe(string dir, IEnumerable<string> forbiddenFolders, IEnumerable<string> forbiddenTrees)
    {
        string full = Normal(dir);
        if (full == Normal(Path.GetPathRoot(Path.GetFullPath(dir))!)) return false;
        if (forbiddenFolders.Any(f => Same(Normal(f), full))) return false;
        return !forbiddenTrees.Select(Normal).Any(t => Same(t, full)
            || full.StartsWith(t + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normal(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The user's settings (config.json).</summary>
public sealed class AppSettings
{
    [JsonPropertyName("who")] public string? Who { get; set; }
    [JsonPropertyName("pin")] public string? Pin { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("exePath")] public string? ExePath { get; set; }
    [JsonPropertyName("gameFolder")] public string? GameFolder { get; set; }
    /// <summary>The week whose 15-minute warning was shown, so it shows once a week.</summary>
    [JsonPropertyName("warnedWeekId")] public string? WarnedWeekId { get; set; }

    [JsonIgnore] public bool HasUser => !string.IsNullOrEmpty(Who) && !string.IsNullOrEmpty(Pin);
    [JsonIgnore] public bool GameConfigured => !string.IsNullOrEmpty(ExePath) && !string.IsNullOrEmpty(GameFolder);
    [JsonIgnore] public string? GameLabel => string.IsNullOrEmpty(ExePath) ? null : Path.GetFileName(ExePath);

    /// <summary>Mint this device's id on first run; true when one was minted and needs saving.</summary>
    public bool EnsureDeviceId()
    {
        if (!string.IsNullOrEmpty(DeviceId)) return false;
        DeviceId = Guid.NewGuid().ToString("N");
        return true;
    }
}
