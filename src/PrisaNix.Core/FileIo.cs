using System.Text.Json;

namespace PrisaNix.Core;

/// <summary>
/// Read/write small JSON files (config.json, usage.json). Writes go through a temp file and an
/// atomic move so a crash mid-write cannot leave a half-written file behind.
/// </summary>
public static class JsonFile
{
    /// <summary>
    /// Load the file, or a fresh instance if it is missing, empty or corrupt. A corrupt file is set
    /// aside (".bad") rather than deleted, so a crash mid-write never silently resets the user's
    /// state without leaving something to inspect.
    /// </summary>
    public static T LoadOrNew<T>(string path) where T : new()
    {
        // Only JsonException sets the file aside; IO and access errors are not caught here and
        // reach the caller.
        try
        {
            if (!File.Exists(path)) return new T();
            string text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text)) return new T();
            return JsonSerializer.Deserialize<T>(text, Json.Options) ?? new T();
        }
        catch (JsonException)
        {
            // The Unix-seconds suffix keeps each corrupt copy distinct, and overwrite covers a
            // repeat within the same second. Failing to move is ignored because the fresh instance
            // is returned either way.
            try { File.Move(path, path + ".bad-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), overwrite: true); }
            catch { }
            return new T();
        }
    }

    /// <summary>
    /// Load the file, or null if it is missing, unreadable or malformed. Unlike LoadOrNew this never
    /// invents data, so an absent file stays distinguishable from an empty one.
    /// </summary>
    public static T? LoadOrNull<T>(string path) where T : class
    {
        try
        {
            // A file holding the JSON literal null also yields null here, the same as a missing
            // file.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json.Options)
                : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serialize before touching the target, so a serialization failure leaves the existing file
    /// intact. Move with overwrite replaces the target in one step.
    /// </summary>
    public static void Save<T>(string path, T value)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A fixed ".tmp" name means two concurrent saves to the same path can collide. Callers
        // must serialize saves per file.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json.Options));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>Append-only debug log with a size cap, so it can never fill the disk.</summary>
public sealed class FileLog
{
    private readonly string _path;
    /// <summary>
    /// At most about 1 MiB is kept on disk: the current file plus one ".old" rotation of a little
    /// over 512 KiB.
    /// </summary>
    private const long MaxBytes = 512 * 1024;
    private readonly object _gate = new();

    public FileLog(string path) => _path = path;

    public void Write(string message)
    {
        try
        {
            lock (_gate)
            {
                string? dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var info = new FileInfo(_path);
                // The check runs before appending, so the live file can exceed the cap by one
                // message before it rotates.
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(_path, _path + ".old", overwrite: true);
                File.AppendAllText(_path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the app */ }
    }
}
