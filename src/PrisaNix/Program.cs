/*
 * Entry point for the tray app. It reads three flags, sends every unhandled exception to the log,
 * and offers to install when not running from the installed location. It then allows one instance
 * per session through a named mutex: a later copy signals the first through a named show event and
 * exits. Before installing, it asks any running copy to quit through a named quit event and waits
 * on the same mutex until that copy exits.
 */
using System.Diagnostics;
using PrisaNix.Core;

namespace PrisaNix
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var log = new FileLog(AppPaths.Log);
            // Flags match anywhere in args, ignoring case; "--tray" also stops a second instance
            // from signalling the first.
            bool startedHidden = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
            bool skipInstaller = args.Any(a => string.Equals(a, "--no-install", StringComparison.OrdinalIgnoreCase));
            bool updateNow = args.Any(a => string.Equals(a, "--update", StringComparison.OrdinalIgnoreCase));

            ApplicationConfiguration.Initialize();
            // CatchException sends UI-thread exceptions to the ThreadException handler below
            // rather than ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => log.Write("UI thread exception: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Write("unhandled exception: " + e.ExceptionObject);
            // SetObserved marks the exception as handled after it is logged.
            TaskScheduler.UnobservedTaskException += (_, e) => { log.Write("unobserved task exception: " + e.Exception); e.SetObserved(); };

            if (!skipInstaller && !Installer.IsRunningInstalled())
            {
                // With "--update" there is no prompt and the Yes path runs, so an update installs
                // without asking.
                var r = updateNow ? DialogResult.Yes : MessageBox.Show(
                    "Install PrisaNix?\n\n" +
                    "• Installs for you only (no admin needed) into %LOCALAPPDATA%\\PrisaNix\n" +
                    "• Adds Start Menu and Desktop shortcuts\n" +
                    "• Starts with Windows in the tray so PokéOne time is tracked\n\n" +
                    "Yes = install    No = just run it this time    Cancel = exit",
                    "PrisaNix " + UpdateService.CurrentVersion, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return 0;
                if (r == DialogResult.Yes)
                {
                    try
                    {
                        StopRunningCopy(log);      // so the installer can replace PrisaNix.exe
                        Installer.Install(log);
                        // The installed copy starts without flags, and this process returns before
                        // it creates the instance mutex, so the new copy can own it.
                        Process.Start(new ProcessStartInfo(AppPaths.InstalledExe) { WorkingDirectory = AppPaths.AppDir, UseShellExecute = false })?.Dispose();
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        log.Write("install failed: " + ex);
                        // After a failed install, control falls through and the app runs from its
                        // current location.
                        MessageBox.Show("Install failed:\n\n" + ex.Message + "\n\nNerd League will run from here this time.", "PrisaNix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            // Passing true asks for ownership; first is true only when this call created the
            // mutex.
            using var mutex = new Mutex(true, @"Local\PrisaNix.Instance", out bool first);
            if (!first)
            {
                // OpenExisting throws if the show event doesn't exist yet; that case is only
                // logged.
                if (!startedHidden)
                    try { using var h = EventWaitHandle.OpenExisting(@"Local\PrisaNix.Show"); h.Set(); }
                    catch (Exception ex) { log.Write("second instance: couldn't signal first: " + ex.Message); }
                return 0;
            }

            // AutoReset: each Set releases one waiter and then resets on its own.
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PrisaNix.Show");
            using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PrisaNix.Quit");

            try
            {
                using var ctx = new TrayContext(startedHidden, show, quit, log);
                Application.Run(ctx);
            }
            catch (Exception ex)
            {
                log.Write("fatal: " + ex);
                MessageBox.Show("PrisaNix hit a problem and has to close:\n\n" + ex.Message, "PrisaNix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally { try { mutex.ReleaseMutex(); } catch { } }
            return 0;
        }

        // Ask a running copy (from %LocalAppData%) to quit and wait for its exe to unlock so the installer can replace it.
        static void StopRunningCopy(FileLog log)
        {
            if (!Mutex.TryOpenExisting(@"Local\PrisaNix.Instance", out var m)) return;   // nothing running
            using (m)
            {
                try
                {
                    if (EventWaitHandle.TryOpenExisting(@"Local\PrisaNix.Quit", out var q))
                        using (q) q.Set();
                    bool gone;
                    // WaitOne succeeds once the other copy releases the mutex or exits. An
                    // abandoned mutex still grants ownership, so it counts as stopped.
                    try { gone = m.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { gone = true; }
                    if (gone) m.ReleaseMutex();
                    log.Write("stop running copy: " + (gone ? "stopped" : "still running after 10 s"));
                }
                catch (Exception ex) { log.Write("stop running copy: " + ex.Message); }
            }
        }
    }
}
