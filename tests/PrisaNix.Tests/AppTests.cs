/*
 * Tests for the app's installer, update service, process scanner, countdown form and web bridge,
 * run on a Unix-like system. The installer writes into a temporary profile and the current user's
 * Run key. The update service talks to a fake HTTP handler. Process scanning and killing use
 * copies of /bin/sleep. The install test puts back the environment variables and the Run value it
 * changed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;
using PrisaNix.Core;

namespace PrisaNix.Tests;

public class AppTests
{
    /// <summary>
    /// One log file in the temp folder is shared by every test that needs a FileLog.
    /// </summary>
    static readonly FileLog Log = new(Path.Combine(Path.GetTempPath(), "prisanix-tests.log"));

    static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Install_copies_the_exe_and_writes_shortcuts_and_autostart()
    {
        // Mono reads these on each lookup, so the install lands in a temporary profile.
        string profile = TempDir();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(profile, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(profile, "Desktop"));
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The existing Run value is read first so the finally block can restore it, or delete the
        // value if there was none.
        object? before = Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("PrisaNix");
        try
        {
            Assert.False(Installer.IsRunningInstalled());
            Installer.Install(Log);
            string exe = Path.Combine(profile, "data", "PrisaNix", "PrisaNix.exe");
            // The installed exe must be a byte-for-byte copy of the assembly under test.
            Assert.Equal(File.ReadAllBytes(typeof(Installer).Assembly.Location), File.ReadAllBytes(exe));
            Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, File.ReadAllText(Path.Combine(profile, "Desktop", "PrisaNix.url")));
            // Autostart is expected to launch the installed exe, quoted, with --tray.
            Assert.Equal($"\"{exe}\" --tray", Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("PrisaNix"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey);
            // DeleteValue is passed false so a missing value does not throw.
            if (before == null) run.DeleteValue("PrisaNix", false);
            else run.SetValue("PrisaNix", before);
        }
    }

    [Fact]
    public async Task Updates_are_offered_only_for_a_newer_version()
    {
        // The loop expects none of these three manifests (one equal, one unparseable, one older)
        // to set Available, so only a newer version is offered.
        foreach (string manifest in new[] { """{"version":"1.2.0"}""", "not json", """{"version":"1.1.9"}""" })
        {
            using var same = new UpdateService(Log, Handler.Json(HttpStatusCode.OK, manifest));
            await same.CheckAsync();
            Assert.Null(same.Available);
        }

        // Only the manifest path gets an answer; any other request gets 404, so the install below
        // must fail before anything is fetched.
        var handler = new Handler(r => r.RequestUri!.AbsolutePath.EndsWith("windows.json")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"version":"1.3.0","url":"PrisaNix-1.3.0.exe","sha256":"00","size":5}""") }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        using var updates = new UpdateService(Log, handler);
        UpdateInfo? found = null;
        updates.Found += info => found = info;
        await updates.CheckAsync();
        Assert.Equal("1.3.0", found?.Version);
        Assert.Same(found, updates.Available);
        // With a sha256 of "00", InstallAsync returns the downloader's error text instead of
        // starting a process.
        Assert.Equal("update has no valid sha256", await updates.InstallAsync(new Progress<double>()));
    }

    [Fact]
    public void Scanning_finds_the_games_processes_and_kills_only_those()
    {
        string game = TempDir();
        string sleep = Path.Combine(game, "PokeOne.exe");
        // The copy runs from inside the game folder while the second sleep runs from /bin, so only
        // the first should match.
        File.Copy("/bin/sleep", sleep);
        using Process inside = Process.Start(sleep, "30")!;
        using Process outside = Process.Start("/bin/sleep", "30")!;
        try
        {
            // The second argument is a pid to leave out; here it is the test process itself.
            ScanResult scan = ProcessScanner.Scan(game, Process.GetCurrentProcess().Id);
            Assert.Equal([inside.Id], scan.Pids);
            Assert.False(scan.Running);   // no window
            // Leaving out the inside process's own pid leaves nothing to find.
            Assert.Empty(ProcessScanner.Scan(game, inside.Id).Pids);

            // KillAll is given both pids but is expected to end only the one whose exe lies in the
            // game folder.
            ProcessScanner.KillAll([inside.Id, outside.Id], game, Process.GetCurrentProcess().Id, Log);
            Assert.True(inside.WaitForExit(5000));
            Assert.False(outside.HasExited);
        }
        finally
        {
            // The outside process survives KillAll when the test passes, so it is cleaned up here.
            if (!outside.HasExited) outside.Kill();
        }
    }

    [Fact]
    public void The_countdown_raises_Elapsed_once()
    {
        int elapsed = 0;
        using var countdown = new CountdownForm(1);
        countdown.Elapsed += () => elapsed++;
        countdown.Show();
        var clock = Stopwatch.StartNew();
        // Messages are pumped for three seconds so the form's timer can fire; the test then
        // expects exactly one Elapsed and the form hidden.
        while (clock.ElapsedMilliseconds < 3000)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.Equal(1, elapsed);
        Assert.False(countdown.Visible);
    }

    [Fact]
    public void The_bridge_accepts_only_league_pages()
    {
        // Pages on the league host or its subdomains over https pass, while plain http and a host
        // that only ends with the same letters are refused.
        Assert.True(MainForm.IsLeagueUri("https://prisanix.au/pokeone/"));
        Assert.True(MainForm.IsLeagueUri("https://hub.prisanix.au/"));
        Assert.False(MainForm.IsLeagueUri("http://prisanix.au/"));
        Assert.False(MainForm.IsLeagueUri("https://evilprisanix.au/"));
    }
}
