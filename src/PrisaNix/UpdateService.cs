using System.Diagnostics;
using System.Net.Http;
using PrisaNix.Core;

namespace PrisaNix;

/// <summary>
/// Looks for a newer version at start and every few hours, and installs it on request: the
/// downloaded exe is started with --update and installs itself over this one.
/// </summary>
sealed class UpdateService : IDisposable
{
    internal static readonly string CurrentVersion = typeof(UpdateService).Assembly.GetName().Version.ToString(3);
    const int CheckEveryMs = 6 * 60 * 60 * 1000;

    readonly FileLog _log;
    readonly UpdateClient _client;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = CheckEveryMs };

    /// <summary>The newer version found, or null.</summary>
    public UpdateInfo? Available { get; private set; }

    /// <summary>Raised on the UI thread when a newer version is found.</summary>
    public event Action<UpdateInfo>? Found;

    public UpdateService(FileLog log, HttpMessageHandler? handler = null)
    {
        _log = log;
        _client = new UpdateClient("PrisaNix-Windows/" + CurrentVersion, UpdateCheck.ManifestUrl, handler);
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    /// <summary>Called on the UI thread, so each check's continuation raises Found there.</summary>
    public void Start()
    {
        _timer.Start();
        _ = CheckAsync();
    }

    public async Task CheckAsync()
    {
        UpdateInfo? info = await _client.GetInfoAsync();
        if (info == null || !UpdateCheck.IsNewer(info.Version, CurrentVersion)) return;
        _log.Write($"update {info.Version} available");
        Available = info;
        Found?.Invoke(info);
    }

    /// <summary>Download the update and start it; null once it runs, else the error text.</summary>
    public async Task<string?> InstallAsync(IProgress<double> progress)
    {
        UpdateInfo? info = Available;
        if (info == null) return "no update available";
        // Only the file name is taken from the manifest, so the download stays in the temp folder.
        string name = Path.GetFileName(info.File ?? "");
        string dest = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : "PrisaNix-update.exe");
        try
        {
            string? error = await _client.DownloadAsync(info, dest, progress);
            if (error != null)
            {
                _log.Write("update download failed: " + error);
                return error;
            }
            Process.Start(new ProcessStartInfo(dest, "--update") { UseShellExecute = false })?.Dispose();
            _log.Write($"update {info.Version} started from {dest}");
            return null;
        }
        catch (Exception ex)
        {
            _log.Write("update failed: " + ex);
            return ex.Message;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _client.Dispose();
    }
}
