using Microsoft.Win32;
using PrisaNix.Core;
using static System.Environment;

namespace PrisaNix;

/// <summary>
/// Where the app keeps its files: one folder per user, no admin rights needed. Read on each use, so
/// the folders follow the profile the process runs under.
/// </summary>
static class AppPaths
{
    public static string AppDir => Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "PrisaNix");
    public static string InstalledExe => Path.Combine(AppDir, "PrisaNix.exe");
    public static string Log => Path.Combine(AppDir, "prisanix.log");
    public static string Settings => Path.Combine(AppDir, "config.json");
    public static string Usage => Path.Combine(AppDir, "usage.json");
    public static string StateCache => Path.Combine(AppDir, "state.json");
    public static string WebViewData => Path.Combine(AppDir, "WebView2");

    /// <summary>Folders PokéOne is likely installed in, to open the game picker there.</summary>
    public static IEnumerable<string> GameDirCandidates() =>
        Known(SpecialFolder.ProgramFiles, SpecialFolder.ProgramFilesX86, SpecialFolder.LocalApplicationData, SpecialFolder.Desktop)
            .Select(f => Path.Combine(f, "PokeOne"))
            .Append(Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "Programs", "PokeOne"));

    /// <summary>Folders that hold other programs or files as well: never a game folder themselves.</summary>
    public static IEnumerable<string> ForbiddenGameFolders() =>
        Known(SpecialFolder.UserProfile, SpecialFolder.DesktopDirectory, SpecialFolder.MyDocuments,
              SpecialFolder.ApplicationData, SpecialFolder.LocalApplicationData,
              SpecialFolder.ProgramFiles, SpecialFolder.ProgramFilesX86)
            .Concat(Known(SpecialFolder.UserProfile).Select(p => Path.Combine(p, "Downloads")));

    /// <summary>Trees where nothing may be taken for the game, this app's own folder included.</summary>
    public static IEnumerable<string> ForbiddenGameTrees() =>
        Known(SpecialFolder.Windows, SpecialFolder.System).Append(AppDir);

    /// <summary>Mono leaves some special folders empty; those are skipped.</summary>
    static IEnumerable<string> Known(params SpecialFolder[] folders) =>
        folders.Select(GetFolderPath).Where(p => !string.IsNullOrEmpty(p));
}

/// <summary>Per-user install: the exe in AppDir, shortcuts, and a tray start with Windows.</summary>
static class Installer
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>This exe: the assembly itself, as Mono runs it through mono rather than directly.</summary>
    static string SelfPath => Path.GetFullPath(typeof(Installer).Assembly.Location);

    public static bool IsRunningInstalled() =>
        string.Equals(SelfPath, Path.GetFullPath(AppPaths.InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Throws on any failure; the caller reports it and runs from where it is.</summary>
    public static void Install(FileLog log)
    {
        string exe = AppPaths.InstalledExe;
        Directory.CreateDirectory(AppPaths.AppDir);
        // Copy then move into place: the old exe may still be mapped by a copy that is shutting
        // down, and a rename leaves it intact where overwriting it in place would not.
        File.Copy(SelfPath, exe + ".new", overwrite: true);
        File.Move(exe + ".new", exe, overwrite: true);

        // Plain internet shortcuts to the exe: .lnk files would need the shell's COM objects.
        string shortcut = $"[InternetShortcut]\r\nURL={new Uri(exe).AbsoluteUri}\r\nIconFile={exe}\r\nIconIndex=0\r\n";
        foreach (string folder in new[] { GetFolderPath(SpecialFolder.Programs), GetFolderPath(SpecialFolder.DesktopDirectory) }
                     .Where(f => !string.IsNullOrEmpty(f)))
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "PrisaNix.url"), shortcut);
        }

        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            run.SetValue("PrisaNix", $"\"{exe}\" --tray");
        log.Write("installed to " + exe);
    }
}
