using System.Diagnostics;
using PrisaNix.Core;

namespace PrisaNix;

/// <summary>
/// The game's processes found in one scan. Running means one of them shows a window; killing goes
/// by Pids, so a game that is starting or hung without a window is still closed at the cap.
/// </summary>
sealed record ScanResult(IReadOnlyList<int> Pids, IntPtr MainWindow)
{
    public static readonly ScanResult Empty = new([], IntPtr.Zero);

    public bool Running => MainWindow != IntPtr.Zero;
}

/// <summary>Finds and closes the game: every process whose image lies inside the game folder.</summary>
static class ProcessScanner
{
    public static ScanResult Scan(string gameFolder, int selfPid)
    {
        var pids = new List<int>();
        foreach (Process p in Process.GetProcesses())
            using (p)
                if (p.Id != selfPid && IsInside(Native.ProcessPath(p.Id), gameFolder))
                    pids.Add(p.Id);
        return pids.Count == 0 ? ScanResult.Empty : new ScanResult(pids, Native.FindMainWindow(pids));
    }

    /// <summary>
    /// Each pid is checked again first: a pid from an earlier scan may now belong to another
    /// program. One failure is logged and does not stop the rest.
    /// </summary>
    public static void KillAll(IReadOnlyList<int> pids, string gameFolder, int selfPid, FileLog log)
    {
        foreach (int pid in pids)
        {
            try
            {
                if (pid == selfPid || !IsInside(Native.ProcessPath(pid), gameFolder)) continue;
                using var p = Process.GetProcessById(pid);
                p.Kill();
                log.Write($"killed PokeOne process {pid}");
            }
            catch (Exception ex)
            {
                log.Write($"kill {pid} failed: {ex.Message}");
            }
        }
    }

    static bool IsInside(string? path, string folder) =>
        path != null && path.StartsWith(
            Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
