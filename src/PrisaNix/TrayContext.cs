using PrisaNix.Core;

namespace PrisaNix;

/// <summary>What .NET's WinForms project template generates for Program.Main, written out for net48.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// The app's life in the tray: owns the tracker, the update check and the hub window, and runs
/// until Quit. Closing the window only hides it.
/// </summary>
sealed class TrayContext : ApplicationContext
{
    readonly FileLog _log;
    readonly Tracker _tracker;
    readonly UpdateService _updates;
    readonly MainForm _form;
    readonly NotifyIcon _tray;
    readonly ToolStripMenuItem _pauseItem;
    readonly RegisteredWaitHandle _showWait;
    readonly RegisteredWaitHandle _quitWait;
    bool _quitting;

    public TrayContext(bool startedHidden, EventWaitHandle show, EventWaitHandle quit, FileLog log)
    {
        _log = log;
        _tracker = new Tracker(log);
        _updates = new UpdateService(log);
        _form = new MainForm(_tracker, log, () => _quitting, _updates);
        // The handle lets the show and quit signals, which arrive on pool threads, be marshalled
        // to the UI thread even while the window was never shown.
        _ = _form.Handle;

        _pauseItem = new ToolStripMenuItem("Pause", null, (_, _) => _tracker.TogglePause());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open PrisaNix", null, (_, _) => ShowWindow());
        menu.Items.Add(_pauseItem);
        menu.Items.Add("Sync now", null, async (_, _) => await _tracker.SyncNowAsync());
        menu.Items.Add("Find PokéOne…", null, (_, _) => _tracker.PickGame(_form.Visible ? _form : null));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit());

        _tray = new NotifyIcon { Icon = Theme.AppIcon, Text = "PrisaNix", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowWindow();

        _tracker.Changed += OnTrackerChanged;
        _tracker.Warn += (title, body) => _tray.ShowBalloonTip(10_000, title, body, ToolTipIcon.Warning);

        _showWait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => OnUi(ShowWindow), null, Timeout.Infinite, false);
        _quitWait = ThreadPool.RegisterWaitForSingleObject(quit, (_, _) => OnUi(Quit), null, Timeout.Infinite, false);

        if (!startedHidden) ShowWindow();
        _tracker.Start();
        _updates.Start();
    }

    void OnUi(Action action)
    {
        try { _form.BeginInvoke(action); }
        catch (Exception ex) { _log.Write("tray: signal after shutdown: " + ex.Message); }
    }

    void ShowWindow() => _form.ShowAndActivate();

    void OnTrackerChanged()
    {
        _pauseItem.Text = _tracker.Paused ? "Resume" : "Pause";
        string left = _tracker.Week == null ? "not synced yet" : TimeText.Duration(_tracker.Remaining) + " left";
        _tray.Text = "PrisaNix · " + (_tracker.Locked ? "locked"
            : _tracker.Paused ? "paused · " + left
            : _tracker.Idle ? "idle, not counting"
            : left);
    }

    /// <summary>Tell the league that tracking stops here, then end the message loop.</summary>
    async void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        _log.Write("quit");
        await _tracker.ReportTrackingOffAsync();
        _form.Close();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _showWait.Unregister(null);
            _quitWait.Unregister(null);
            _tray.Visible = false;
            _tray.Dispose();
            _form.Dispose();
            _updates.Dispose();
            _tracker.Dispose();
        }
        base.Dispose(disposing);
    }
}
