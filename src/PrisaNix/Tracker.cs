/*
 * Keeps a weekly play-time budget for one game on Windows. A 5-second WinForms timer scans for the
 * game's processes, records active seconds in a usage log, and checks the week's count against a
 * cap. The result decides between a timer bar, a paused overlay, a one-minute countdown, or
 * killing the processes. Time comes from Now(), which is the PC clock shifted by an offset learned
 * from the server. Weeks come from the server's cached week, projected forward. FetchStateAsync
 * pulls the week, the limits and the server totals, and SyncAsync posts this device's count. The
 * _scanning, _syncing and _fetching flags keep ticks and requests from overlapping on the shared
 * fields.
 */
using System.Diagnostics;
using PrisaNix.Core;

namespace PrisaNix;

/// Ties scanner, clocks, server and UI together.
internal sealed class Tracker : IDisposable
{
    /// <summary>
    /// Each tick scans. Syncs and fetches run on the first tick at or after 60 and 300 seconds of
    /// Now() time have passed since their last attempt.
    /// </summary>
    const int TickMs = 5000;
    const long SyncEverySeconds = 60;
    const long FetchEverySeconds = 300;
    const long ClockSkewThreshold = 30;      // below this, transit noise is not trusted
    const long PreviousWeekGraceSeconds = 7200; // only reconcile the previous week if seen recently
    /// <summary>
    /// While the game runs with no input for 300 seconds or more, ticks stop marking time and the
    /// log is trimmed back to the last input.
    /// </summary>
    const long IdleThresholdSeconds = 300;

    readonly FileLog _log;
    /// <summary>
    /// Built once for the tracker's lifetime and disposed in Dispose.
    /// </summary>
    readonly ApiClient _api = new("https://league.example/api/poke.php", null, "PrisaNix-Windows/" + UpdateService.CurrentVersion);
    readonly System.Windows.Forms.Timer _timer = new() { Interval = TickMs };
    /// <summary>
    /// Passed to every scan and kill call.
    /// </summary>
    readonly int _selfPid = Environment.ProcessId;

    UsageLog _usage;
    bool _usageDirty;
    StateResponse? _state;
    ServerView? _server;
    WeekInfo? _week;
    WeekInfo? _pendingFinalWeek;   // ended week not yet pushed to the server
    /// <summary>
    /// Defaults are 3 hours and 15 minutes in seconds. ApplyLimits replaces them only with positive
    /// values from the server.
    /// </summary>
    long _cap = 10800;
    long _warn = 900;
    /// <summary>
    /// Seconds added to the PC clock. It changes only in FetchStateAsync.
    /// </summary>
    long _clockOffset;

    ScanResult _scan = ScanResult.Empty;
    /// <summary>
    /// The budget starts unlocked with the full default cap remaining until the first Recompute.
    /// </summary>
    BudgetResult _budget = new(0, 10800, false);
    bool _scanning, _syncing, _fetching, _disposed;
    /// <summary>
    /// Together with _wasRunningUnlocked, this lets EnforceLocked tell two cases apart. One is a
    /// lock reached during play, or already in force at start-up with the game open, which gets a
    /// countdown. The other is a game started while locked, which is killed.
    /// </summary>
    bool _firstTickDone;
    bool _wasRunningUnlocked;
    bool _syncPending;         // a new POST is worth doing on the next tick
    bool _idle;
    /// <summary>
    /// Computed as Now() minus the system idle seconds. It is passed to the usage log's count only
    /// while the game runs.
    /// </summary>
    long? _lastInputAt;        // last input reading this tick
    long _lastSyncAttempt;
    long _lastFetchAttempt;
    long? _lastSyncOk;
    string? _lastSyncError;
    /// <summary>
    /// The raw count for the current week, before the reset offset is applied.
    /// </summary>
    long _counted;

    TimerBarForm? _bar;
    CountdownForm? _countdown;
    NoticeForm? _notice;
    PausedOverlayForm? _pausedOverlay;
    public AppSettings Settings { get; private set; }

    public bool Running => _scan.Running;
    public bool Locked => _budget.Locked;
    public long Remaining => _budget.Remaining;
    public WeekInfo? Week => _week;
    public bool Paused => _usage.Paused;
    public bool Idle => _idle;

    /// Master clock, aligned to the server so the lock cannot be cheated.
    public long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _clockOffset;

    public event Action? Changed;              // UI pulls from the tracker after each event
    public event Action<string, string>? Warn;  // balloon-level nudges

    /// <summary>
    /// Restores settings, usage and the last cached server state so the budget works offline from
    /// the first tick. A cached server offset is copied into the log only when it is larger than
    /// the local one, so start-up never lowers it. For example, a week that ended at 1000 with now
    /// at 3000 is 2000 seconds past its end, which is under 7200, so its final count is still
    /// queued.
    /// </summary>
    public Tracker(FileLog log)
    {
        _log = log;

        Settings = JsonFile.LoadOrNew<AppSettings>(AppPaths.Settings);
        if (Settings.EnsureDeviceId()) SaveSettings(); // persist a freshly minted id at once
        _usage = JsonFile.LoadOrNew<UsageLog>(AppPaths.Usage);
        _state = JsonFile.LoadOrNull<StateResponse>(AppPaths.StateCache);
        if (_state?.Week != null)
        {
            ApplyLimits(_state.CapSeconds, _state.WarnSeconds);
            _server = ServerView.FromState(_state, Settings.Who, Settings.DeviceId);
            if (_server != null && _server.Offset > _usage.OffsetFor(_server.WeekId))
                _usage.SetOffset(_server.WeekId, _server.Offset);
            var now = Now();
            // Carry over the old week's count only briefly after a rollover.
            if (now >= _state.Week.End && now - _state.Week.End < PreviousWeekGraceSeconds)
                _pendingFinalWeek = _state.Week;
            // If the cached week has already ended, it is projected onto the week containing now.
            _week = WeekFor(_state.Week, now);
        }

        // The timer is wired here but does not run until Start.
        _timer.Tick += OnTick;
    }

    /// <summary>
    /// Runs one tick at once instead of waiting 5 seconds, then fetches state and syncs in that
    /// order.
    /// </summary>
    public void Start()
    {
        _log.Write($"tracker start v{UpdateService.CurrentVersion} device={Settings.DeviceId} game={Settings.GameFolder ?? "(none)"}");
        _timer.Start();
        OnTick(this, EventArgs.Empty);
        _ = RefreshAsync();
    }

    /// <summary>
    /// This is async void because it is a timer event handler. Every exception is caught and logged
    /// so none reaches the message loop. The _scanning flag drops ticks that arrive while a slow
    /// scan is still awaited.
    /// </summary>
    async void OnTick(object? sender, EventArgs e)
    {
        if (_scanning || _disposed) return;
        _scanning = true;
        try
        {
            var game = Settings.GameFolder;
            // Without a configured game folder, the scan is empty, so nothing is counted and
            // nothing is killed.
            var scan = string.IsNullOrEmpty(game)
                ? ScanResult.Empty
                : await Task.Run(() => ProcessScanner.Scan(game, _selfPid));
            // Dispose can run while the scan is awaited. Evaluating afterwards would touch
            // disposed forms.
            if (_disposed) return;
            Evaluate(scan);
        }
        catch (Exception ex)
        {
            _log.Write("tick failed: " + ex);
        }
        finally
        {
            _scanning = false;
        }
    }

    /// <summary>
    /// Does the per-tick work in a fixed order. It records or trims usage and saves it, moves the
    /// week, recomputes the budget, updates the lock and UI, and finally starts any due network
    /// calls. Pause and Resume also call it directly with the last scan so the UI updates at once.
    /// </summary>
    void Evaluate(ScanResult scan)
    {
        _scan = scan;
        var now = Now();
        var idleSeconds = Native.IdleSeconds();
        // For example, now at 10000 with 400 idle seconds gives a last input at 9600. Because 400
        // is at least 300, a running game counts as idle.
        _lastInputAt = now - idleSeconds;
        _idle = scan.Running && idleSeconds >= IdleThresholdSeconds;

        if (scan.Running)
        {
            if (_idle)
            {
                // Trim recorded seconds inside the idle cutoff.
                if (_usage.TrimIdle(_lastInputAt.Value)) _usageDirty = true;
            }
            else if (_usage.Mark(now, UsageLog.DefaultMaxGapSeconds))
                _usageDirty = true;
        }

        // Entries older than 15 days are dropped from the usage log.
        if (_usage.Prune(now, UsageLog.KeepSeconds)) _usageDirty = true;
        // A failed save leaves _usageDirty set, so the next tick retries.
        if (_usageDirty) SaveUsage();

        UpdateWeek(now);
        Recompute();

        // A pause that ran past the cap ends the moment the account locks again.
        if (_budget.Locked && _usage.Paused)
        {
            _log.Write("locked while paused: pause ended");
            _usage.Resume(now);
            SaveUsage();
            _syncPending = true;
            // Runs again so the lock and UI steps below see the budget with the pause ended.
            Recompute();
        }

        if (_budget.Locked)
        {
            HidePausedOverlay();
            EnforceLocked(scan, now);
        }
        else
        {
            if (_countdown != null) CloseCountdown(); // lock lifted, admin fix or a new week
            if (scan.Running && _usage.Paused)
            {
                _pausedOverlay ??= NewPausedOverlay();
                _pausedOverlay.Cover(scan.MainWindow);
            }
            else
            {
                HidePausedOverlay();
            }

            if (scan.Running)
            {
                var warning = _week != null && _budget.Remaining <= _warn && !_usage.Paused; // amber at 15 minutes
                var text = _week == null ? "not synced yet" : TimeText.Duration(_budget.Remaining) + " left";
                var barText = _usage.Paused ? $"⏸ Paused · {text}" : _idle ? "Idle, not counting" : $"PokéOne · {text}";
                ShowBar(barText, warning, _usage.Paused ? BarButton.Resume : BarButton.Pause);
                // The balloon fires once per week. WarnedWeekId is saved to settings, so a restart
                // in the same week does not repeat it.
                if (warning && Settings.WarnedWeekId != _week!.Id)
                {
                    Settings.WarnedWeekId = _week.Id;
                    SaveSettings();
                    Warn?.Invoke("PokéOne: 15 minutes left", $"{TimeText.Duration(_budget.Remaining)} of PokéOne left this week. The game closes at 3 hours.");
                }
            }
            else
            {
                HideBar();
            }
        }

        // Stored after the lock and UI steps, so the next tick's EnforceLocked sees whether the
        // game was running unlocked on this tick.
        _wasRunningUnlocked = scan.Running && !_budget.Locked;
        _firstTickDone = true;

        // A sync runs when one is flagged, or every 60 seconds while the game runs or a pause is
        // active. A fetch runs every 300 seconds whatever the game is doing.
        if (_syncPending || ((scan.Running || _usage.Paused) && now - _lastSyncAttempt >= SyncEverySeconds))
            _ = SyncAsync();
        if (now - _lastFetchAttempt >= FetchEverySeconds)
            _ = FetchStateAsync();

        Changed?.Invoke();
    }

    /// <summary>
    /// Handles the four lock cases. With no processes, it closes any countdown. With a countdown
    /// already open, it waits for it. With the game running and the lock just reached, it opens a
    /// 60-second countdown. Otherwise it kills every process found and shows the locked notice.
    /// </summary>
    void EnforceLocked(ScanResult scan, long now)
    {
        HideBar();
        if (scan.Pids.Count == 0)
        {
            if (_countdown != null) CloseCountdown();
            return;
        }
        if (_countdown != null) return; // counting down already

        // Transition into the lock with the game in front of the player: give them a minute.
        if (scan.Running && (_wasRunningUnlocked || !_firstTickDone))
        {
            _log.Write("cap reached while running: countdown");
            _countdown = new CountdownForm(60);
            _countdown.Elapsed += OnCountdownElapsed;
            _countdown.Show();
            return;
        }

        _log.Write($"locked: killing {scan.Pids.Count} PokeOne process(es)");
        _ = KillAllAsync(scan.Pids);
        ShowNotice("PokéOne is locked", LockedText(now));
    }

    /// <summary>
    /// Clears the field before killing, so the next tick does not treat the countdown as still
    /// open. It rescans so that processes started during the minute are included.
    /// </summary>
    void OnCountdownElapsed()
    {
        _countdown = null;
        _ = KillNowAsync();
    }

    /// <summary>
    /// Detaches the handler before closing, so this form can no longer trigger a kill once the lock
    /// is lifted.
    /// </summary>
    void CloseCountdown()
    {
        var c = _countdown;
        _countdown = null;
        if (c == null) return;
        c.Elapsed -= OnCountdownElapsed;
        try { c.Close(); } catch { /* already gone */ }
    }

    async Task KillNowAsync()
    {
        try
        {
            var game = Settings.GameFolder;
            if (string.IsNullOrEmpty(game)) return;
            var scan = await Task.Run(() => ProcessScanner.Scan(game, _selfPid));
            await KillAllAsync(scan.Pids);
        }
        catch (Exception ex)
        {
            _log.Write("kill-now failed: " + ex);
        }
    }

    /// <summary>
    /// The kill runs off the UI thread. It returns without doing anything when no game folder is
    /// set or the list is empty.
    /// </summary>
    async Task KillAllAsync(IReadOnlyList<int> pids)
    {
        var game = Settings.GameFolder;
        if (string.IsNullOrEmpty(game) || pids.Count == 0) return;
        try
        {
            await Task.Run(() => ProcessScanner.KillAll(pids, game, _selfPid, _log));
        }
        catch (Exception ex)
        {
            _log.Write("kill failed: " + ex);
        }
    }

    public string LockedText(long now) => _week != null
        ? $"Locked until Wednesday — resets in {TimeText.UntilReset(_week, now)}."
        : "Week's up. See you Tuesday.";

    /// <summary>
    /// The known week is kept until its End, then ProjectTo moves it to the week containing now.
    /// </summary>
    static WeekInfo WeekFor(WeekInfo known, long now) =>
        now < known.End ? known : known.ProjectTo(now);

    /// <summary>
    /// Uses the later-starting of the local and cached server weeks as the base. This way a week
    /// already projected locally is not pulled back to the older cached one. A rollover queues the
    /// old week's final count, clears the fetch timer and starts a refresh.
    /// </summary>
    void UpdateWeek(long now)
    {
        if (_state?.Week == null) return;
        var baseWeek = _week != null && _week.Start >= _state.Week.Start ? _week : _state.Week;
        var wk = WeekFor(baseWeek, now);
        if (_week != null && wk.Id != _week.Id && wk.Start >= _week.End)
        {
            _log.Write($"week rollover {_week.Id} -> {wk.Id}");
            _pendingFinalWeek = _week;
            _week = wk;
            _lastFetchAttempt = 0;
            _ = RefreshAsync(); // the server clock decides the exact moment
            return;
        }
        _week = wk;
    }

    /// <summary>
    /// With no known week, nothing is counted and the budget stays unlocked at the full cap.
    /// </summary>
    void Recompute()
    {
        if (_week == null)
        {
            _counted = 0;
            _budget = new BudgetResult(0, _cap, false);
            return;
        }
        _counted = CountFor(_week);
        _budget = Budget.Compute(_server, _week.Id, _counted, _cap, _usage.OffsetFor(_week.Id));
    }

    long CountFor(WeekInfo week) => _usage.Counted(week, Now(), _scan.Running ? _lastInputAt : null);

    /// <summary>
    /// Skips the write for a non-positive offset when the week has none stored. It saves and logs
    /// only when SetOffset reports a change.
    /// </summary>
    void StoreOffset(string weekId, long offset)
    {
        if (offset <= 0 && _usage.OffsetFor(weekId) == 0) return;
        if (_usage.SetOffset(weekId, offset))
        {
            _log.Write($"reset offset for {weekId}: {_usage.OffsetFor(weekId)}s");
            SaveUsage();
        }
    }

    /// <summary>
    /// A zero or negative value from the server keeps the previous limit.
    /// </summary>
    void ApplyLimits(long cap, long warn)
    {
        if (cap > 0) _cap = cap;
        if (warn > 0) _warn = warn;
    }

    // ---------- network (UI thread only) ----------

    public async Task RefreshAsync()
    {
        await FetchStateAsync();
        await SyncAsync();
    }

    /// <summary>
    /// The attempt time is set before the request, so a failed fetch also waits 300 seconds unless
    /// something resets _lastFetchAttempt to 0.
    /// </summary>
    async Task FetchStateAsync()
    {
        if (_fetching || _disposed) return;
        _fetching = true;
        _lastFetchAttempt = Now();
        try
        {
            // Timed with the raw PC clock, not Now(), so the skew is the full offset rather than a
            // change to it.
            var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var res = await _api.GetStateAsync();
            if (_disposed) return;
            if (!res.Ok || res.Value?.Week == null)
            {
                // A 5xx or transport error must NOT mark the current week expired.
                _log.Write("state fetch failed: " + res.Error);
                return;
            }
            var state = res.Value;
            var after = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (state.ServerTime > 0)
            {
                // Assume the reading is taken at the midpoint of the round trip.
                var skew = state.ServerTime - (before + after) / 2;
                // The offset moves only when the new skew differs from it by more than 30. For
                // example, an offset of 0 and a skew of 45 set 45. A later skew of 10 against that
                // 45 resets the offset to 0, because 10 is within 30.
                if (Math.Abs(skew - _clockOffset) > ClockSkewThreshold)
                {
                    _log.Write($"PC clock is off by {skew}s; using server time");
                    _clockOffset = Math.Abs(skew) > ClockSkewThreshold ? skew : 0;
                }
            }

            _state = state;
            ApplyLimits(state.CapSeconds, state.WarnSeconds);
            _server = ServerView.FromState(state, Settings.Who, Settings.DeviceId);
            if (_server != null) StoreOffset(_server.WeekId, _server.Offset);
            var previous = _week;
            _week = WeekFor(state.Week, Now());
            // The new week is taken from the fresh server state. A detected rollover queues the
            // previous week only if nothing is queued already, so an earlier unsent week is not
            // overwritten.
            if (previous != null && _week.Id != previous.Id && _week.Start >= previous.End
                && _pendingFinalWeek == null)
                _pendingFinalWeek = previous;
            // A failed cache write is only logged. The constructor reads this cache on the next
            // start.
            try { JsonFile.Save(AppPaths.StateCache, state); }
            catch (Exception ex) { _log.Write("state cache save failed: " + ex.Message); }
            Recompute();
        }
        catch (Exception ex)
        {
            _log.Write("state fetch error: " + ex);
        }
        finally
        {
            _fetching = false;
            if (!_disposed) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Seconds are clamped at zero, the machine name is cut to 40 characters, and a missing name or
    /// PIN is sent as empty text.
    /// </summary>
    UsageRequest MakeUsage(string weekId, long seconds, bool trackingOk) => new()
    {
        Who = Settings.Who ?? "",
        Pin = Settings.Pin ?? "",
        DeviceId = Settings.DeviceId,
        Platform = "windows",
        Label = Truncate(Environment.MachineName, 40),
        WeekId = weekId,
        Seconds = Math.Max(0, seconds),
        TrackingOk = trackingOk,
        Paused = _usage.Paused,
    };

    /// <summary>
    /// Needs a user and a known week. It posts the queued final count for an ended week first, then
    /// the current week's count, one after the other on the same flag.
    /// </summary>
    async Task SyncAsync()
    {
        if (_syncing || _disposed || !Settings.HasUser || _week == null) return;
        _syncing = true;
        _syncPending = false;
        _lastSyncAttempt = Now();
        try
        {
            // Push the final count for the week that just ended.
            var final = _pendingFinalWeek;
            // A queued week equal to the current one is dropped without posting. A 4xx reply also
            // drops it. Other failures keep it queued for the next sync.
            if (final != null && final.Id != _week.Id)
            {
                var finalSeconds = CountFor(final);
                var fin = await _api.PostUsageAsync(MakeUsage(final.Id, finalSeconds, true));
                if (_disposed) return;
                if (fin.Ok || (fin.Status is >= 400 and < 500))
                {
                    _log.Write($"final usage for {final.Id}: {finalSeconds}s -> {(fin.Ok ? "ok" : fin.Error)}");
                    _pendingFinalWeek = null;
                }
            }
            else _pendingFinalWeek = null;

            var week = _week;
            var counted = CountFor(week);
            var res = await _api.PostUsageAsync(MakeUsage(week.Id, counted, true));
            if (_disposed) return;
            if (res.Ok)
            {
                var u = res.Value!;
                ApplyLimits(u.CapSeconds, u.WarnSeconds);
                // Server totals and the offset are taken only when the reply is for the same week
                // that was counted.
                if (u.WeekId == week.Id)
                {
                    _server = ServerView.FromUsage(u, counted, _server);
                    StoreOffset(week.Id, u.DeviceOffset);
                }
                else
                {
                    // The server disagrees about the week: re-anchor soon.
                    _lastFetchAttempt = 0;
                }
                _lastSyncOk = Now();
                _lastSyncError = null;
                Recompute();
            }
            else
            {
                _lastSyncError = res.Error;
                _log.Write($"usage sync failed ({res.Status}): {res.Error}");
                if (res.Status is >= 400 and < 500) _lastFetchAttempt = 0; // maybe stale identity; re-anchor
            }
        }
        catch (Exception ex)
        {
            _log.Write("sync error: " + ex);
        }
        finally
        {
            _syncing = false;
            if (!_disposed) Changed?.Invoke();
        }
    }

    /// Best-effort post that reports tracking as off.
    public async Task ReportTrackingOffAsync()
    {
        if (!Settings.HasUser || _week == null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var counted = CountFor(_week);
            await _api.PostUsageAsync(MakeUsage(_week.Id, counted, false), cts.Token);
        }
        catch (Exception ex)
        {
            _log.Write("tracking-off post failed: " + ex.Message);
        }
    }

    // ---------- tray-menu actions ----------

    public object GameInfo() => new { configured = Settings.GameConfigured, label = Settings.GameLabel };

    /// <summary>
    /// The reported count includes the week's reset offset, while _counted holds the raw count.
    /// </summary>
    public object Status() => new
    {
        platform = "windows",
        version = UpdateService.CurrentVersion,
        who = Settings.HasUser ? Settings.Who : null,
        game = GameInfo(),
        constants = new { },
        week = _week?.Id,
        counted = Budget.Effective(_counted, _usage.OffsetFor(_week?.Id)),
        remaining = _budget.Remaining,
        locked = _budget.Locked,
        running = _scan.Running,
        tracking = true,
        lastSync = _lastSyncOk,
        lastSyncError = _lastSyncError,
        paused = _usage.Paused,
        pausedSince = _usage.PausedSince,
        idle = _idle,
    };

    /// <summary>
    /// A pause is refused while locked. The return value is whether a pause is now active.
    /// </summary>
    public bool Pause()
    {
        if (_disposed) return false;
        if (_budget.Locked) return false;
        if (_usage.Pause(Now()))
        {
            _log.Write("paused");
            SaveUsage();
            _syncPending = true;
            Evaluate(_scan);
        }
        return _usage.Paused;
    }

    /// <summary>
    /// Like Pause, it saves, flags a sync and re-evaluates at once only when the log reports a
    /// change.
    /// </summary>
    public void Resume()
    {
        if (_disposed) return;
        if (_usage.Resume(Now()))
        {
            _log.Write("resumed");
            SaveUsage();
            _syncPending = true;
            Evaluate(_scan);
        }
    }

    public void TogglePause()
    {
        if (_usage.Paused) Resume(); else Pause();
    }

    /// <summary>
    /// Saves the name and PIN, then rebuilds the server view from the cached state for the new name
    /// before the refresh completes.
    /// </summary>
    public async Task SetUserAsync(string who, string pin)
    {
        Settings.Who = who;
        Settings.Pin = pin;
        SaveSettings();
        // Re-anchor, so the banked total and offset follow the new name.
        _server = _state != null ? ServerView.FromState(_state, who, Settings.DeviceId) : null;
        if (_server != null) StoreOffset(_server.WeekId, _server.Offset);
        Recompute();
        _log.Write("user set: " + who);
        await RefreshAsync();
    }

    public async Task SyncNowAsync() => await RefreshAsync();

    /// Show a file dialog to pick the game's exe; returns the game info either way.
    public object PickGame(System.Windows.Forms.IWin32Window? owner)
    {
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Find PokéOne (the game's .exe)",
            Filter = "PokéOne game (*.exe)|*.exe",
            CheckFileExists = true,
            DereferenceLinks = true, // a .lnk leads to the real exe
            Multiselect = false,
            RestoreDirectory = true,
        };
        // Starts the dialog in the first existing folder among the saved game folder and the
        // candidate folders.
        var hint = new[] { Settings.GameFolder }.Concat(AppPaths.GameDirCandidates())
            .FirstOrDefault(d => !string.IsNullOrEmpty(d) && Directory.Exists(d));
        if (hint != null) dlg.InitialDirectory = hint;

        // After a rejected folder, the dialog reopens. The loop ends on cancel or on an accepted
        // pick, and both paths return the game info.
        while (dlg.ShowDialog(owner) is System.Windows.Forms.DialogResult.OK)
        {
            var full = Path.GetFullPath(dlg.FileName);
            var dir = Path.GetDirectoryName(full);
            if (dir == null || !GameFolderGuard.IsSafe(dir, AppPaths.ForbiddenGameFolders(), AppPaths.ForbiddenGameTrees()))
            {
                System.Windows.Forms.MessageBox.Show(owner,
                    $"\"{dir}\" holds other programs too, so PrisaNix can't use it as the PokéOne folder.\n\n"
                    + "Pick PokeOne.exe inside its own install folder (for example ...\\PokeOne\\PokeOne.exe).",
                    "PrisaNix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                continue;
            }
            Settings.ExePath = full;
            Settings.GameFolder = dir;
            SaveSettings();
            _log.Write("game set: " + full);
            OnTick(this, EventArgs.Empty); // start watching it right away
            return GameInfo();
        }
        return GameInfo();
    }

    /// <summary>
    /// Checks run in order: configured, then locked. An active pause is resumed before an
    /// already-running game is reported, so asking to play always ends the pause.
    /// </summary>
    public object Play()
    {
        if (!Settings.GameConfigured || !File.Exists(Settings.ExePath))
            return new { ok = false, error = "not_configured" };
        if (_budget.Locked)
            return new { ok = false, error = "locked" };
        if (_usage.Paused) Resume();
        if (_scan.Running)
            return new { ok = true, alreadyRunning = true };
        try
        {
            // Tried first without the shell. The catch below retries with the shell only for the
            // elevation error.
            var psi = new ProcessStartInfo(Settings.ExePath) { WorkingDirectory = Settings.GameFolder, UseShellExecute = false };
            using var p = Process.Start(psi);
            _log.Write("launched " + Settings.ExePath);
            return new { ok = true };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
        {
            // Game wants elevation — let the shell handle the UAC prompt.
            var psi = new ProcessStartInfo(Settings.ExePath) { WorkingDirectory = Settings.GameFolder, UseShellExecute = true };
            using var p = Process.Start(psi);
            return new { ok = true };
        }
    }

    /// <summary>
    /// Recreates the bar if it was disposed. The click handler is attached once per form.
    /// </summary>
    void ShowBar(string text, bool warning, BarButton button)
    {
        if (_bar == null || _bar.IsDisposed)
        {
            _bar = new TimerBarForm();
            _bar.ToggleClicked += TogglePause;
        }
        _bar.ShowText(text, warning, button);
    }

    PausedOverlayForm NewPausedOverlay()
    {
        var w = new PausedOverlayForm();
        w.ResumeClicked += Resume;
        return w;
    }

    /// <summary>
    /// Clears the field and detaches Resume before closing, so a later tick creates a fresh
    /// overlay.
    /// </summary>
    void HidePausedOverlay()
    {
        var w = _pausedOverlay;
        _pausedOverlay = null;
        if (w == null) return;
        w.ResumeClicked -= Resume;
        try { w.CloseForGood(); }
        catch { /* already gone */ }
    }

    /// <summary>
    /// Only hides the bar, keeping the form for reuse by ShowBar.
    /// </summary>
    void HideBar()
    {
        if (_bar != null && !_bar.IsDisposed && _bar.Visible) _bar.Hide();
    }

    /// <summary>
    /// Reuses one notice form, creating a new one only after the old one is disposed.
    /// </summary>
    public void ShowNotice(string title, string body)
    {
        if (_notice == null || _notice.IsDisposed) _notice = new NoticeForm();
        _notice.ShowMessage(title, body);
    }

    // ---------- persistence ----------

    void SaveSettings()
    {
        try { JsonFile.Save(AppPaths.Settings, Settings); }
        catch (Exception ex) { _log.Write("settings save failed: " + ex.Message); }
    }

    /// <summary>
    /// _usageDirty is cleared only after a successful write.
    /// </summary>
    void SaveUsage()
    {
        try { JsonFile.Save(AppPaths.Usage, _usage); _usageDirty = false; }
        catch (Exception ex) { _log.Write("usage save failed (retry next tick): " + ex.Message); }
    }

    static string Truncate(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// The flag is set first, so awaits still in flight return early when they resume. Unsaved
    /// usage is written before the forms and the client are released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
        if (_usageDirty) SaveUsage();
        CloseCountdown();
        HidePausedOverlay();
        _bar?.Dispose();
        _notice?.Dispose();
        _api.Dispose();
    }
}
