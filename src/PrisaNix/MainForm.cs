/*
 * Hosts the league web hub in a WebView2 control inside the main window and bridges its JSON
 * messages to the tracker. Construction builds a hidden update banner and subscribes to the update
 * service. OnLoad then creates the web view, or shows a fallback panel when the runtime is absent
 * or start-up throws. Navigation and pop-up handlers keep the view on https league hosts and hand
 * other links to the shell. Each web message is checked against the same host rule, dispatched by
 * its cmd through HandleAsync, and answered with a reply echoing its id, which Reply drops until
 * _webReady is set.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PrisaNix.Core;

namespace PrisaNix;

sealed class MainForm : Form
{
    /// <summary>
    /// Opened by the link in the runtime-missing panel, and also printed there as plain text under
    /// the link.
    /// </summary>
    const string WebView2RuntimeUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    readonly Tracker _tracker;
    readonly FileLog _log;
    /// <summary>
    /// Asked on each user close; while it returns false, closing only hides the window.
    /// </summary>
    readonly Func<bool> _isQuitting;
    readonly UpdateService _updates;

    /// <summary>
    /// Null until InitWebViewAsync creates it, and set back to null when ShowError disposes it.
    /// </summary>
    WebView2? _web;
    /// <summary>
    /// Set only after the core is configured and its handlers are attached; Reply sends nothing
    /// before then.
    /// </summary>
    bool _webReady;

    readonly Panel _banner;
    readonly Label _bannerText;
    readonly Button _bannerUpdate;
    /// <summary>
    /// Version whose banner the user closed; OnUpdateFound ignores later offers of that same
    /// version, while a different version shows the banner again.
    /// </summary>
    string? _dismissedVersion;

    public MainForm(Tracker tracker, FileLog log, Func<bool> isQuitting, UpdateService updates)
    {
        _tracker = tracker;
        _log = log;
        _isQuitting = isQuitting;
        _updates = updates;

        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);

        Text = "PrisaNix";
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg;
        ClientSize = new Size(1100, 760);
        MinimumSize = new Size(480, 400);
        StartPosition = FormStartPosition.CenterScreen;

        _bannerText = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.Bg,
            Font = Theme.UiFont(10.5f, FontStyle.Bold),
            Padding = new Padding(12, 0, 0, 0)
        };

        _bannerUpdate = Theme.MakeButton("Update", outline: false);
        _bannerUpdate.AutoSize = false;
        _bannerUpdate.Size = new Size(110, 32);
        _bannerUpdate.Dock = DockStyle.Right;
        // RunUpdateAsync disables this button while it runs, so a second click can't start another
        // install until a failure re-enables it.
        _bannerUpdate.Click += async (_, _) => await RunUpdateAsync();

        var bannerClose = new Button
        {
            Text = "✕",
            Dock = DockStyle.Right,
            Width = 40,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Theme.Bg,
            BackColor = Theme.Accent,
            Font = Theme.UiFont(11, FontStyle.Bold),
            TabStop = false,
            UseVisualStyleBackColor = false
        };
        bannerClose.FlatAppearance.BorderSize = 0;
        bannerClose.Click += (_, _) =>
        {
            // Remembers the version offered when the banner is closed; this is null when nothing
            // is available, so a later offer still shows.
            _dismissedVersion = _updates.Available?.Version;
            _banner.Visible = false;
        };

        _banner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            BackColor = Theme.Accent,
            Visible = false,
            Padding = new Padding(0, 4, 4, 4)
        };
        _banner.Controls.Add(_bannerText);
        _banner.Controls.Add(_bannerUpdate);
        _banner.Controls.Add(bannerClose);
        Controls.Add(_banner);    // added before the WebView so it stacks above it

        // Subscribes first, then replays an update the service already holds, so one found before
        // this form existed still shows the banner.
        _updates.Found += OnUpdateFound;
        if (_updates.Available is { } found)
            OnUpdateFound(found);
    }

    void OnUpdateFound(UpdateInfo info)
    {
        // The disposed check keeps labels that no longer exist from being touched; the version
        // check keeps a closed banner from reappearing for the same release.
        if (IsDisposed || info.Version == _dismissedVersion) return;
        _bannerText.Text = $"PrisaNix {info.Version} is available (you have {UpdateService.CurrentVersion}).";
        _bannerUpdate.Enabled = true;
        _banner.Visible = true;
    }

    /// <summary>
    /// Download, then install and relaunch. The in-window message says what
    /// it's doing.
    /// </summary>
    async Task RunUpdateAsync()
    {
        // Reads the current offer; with none available, the click does nothing.
        var info = _updates.Available;
        if (info == null) return;

        _bannerUpdate.Enabled = false;
        _bannerText.Text = $"Downloading PrisaNix {info.Version}…";

        // Progress<T> captures the UI synchronization context when created here, so the callback
        // may set the label; P0 multiplies by 100 with no decimals, so a reported 0.42 shows as 42
        // percent.
        var progress = new Progress<double>(f =>
        {
            if (!IsDisposed) _bannerText.Text = $"Downloading PrisaNix {info.Version}… {f:P0}";
        });

        var error = await _updates.InstallAsync(progress);
        // The download can outlast the window, so stop before touching disposed controls.
        if (IsDisposed) return;

        // A null error means success, and the button stays disabled; only a failure re-enables it
        // for another attempt.
        if (error == null)
            _bannerText.Text = $"Installing PrisaNix {info.Version}… it restarts by itself.";
        else
        {
            _bannerText.Text = $"Update failed: {error}. Try again later.";
            _bannerUpdate.Enabled = true;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // StyleWindow needs a real window handle, so it runs once the handle exists; round: false
        // asks only for the dark title bar and keeps the default corners.
        Native.StyleWindow(Handle, round: false);
    }

    /// <summary>
    /// Overridden event methods return void, so this is async void; start-up errors inside
    /// InitWebViewAsync's try block are logged and shown there.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await InitWebViewAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close while not quitting becomes a hide, which keeps the form and its web
        // view alive for ShowAndActivate; closes for any other reason pass through.
        if (e.CloseReason == CloseReason.UserClosing && !_isQuitting())
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    /// <summary>Bring the hub window up (from the tray, or at launch).</summary>
    public void ShowAndActivate()
    {
        // Each step covers one state: hidden by OnFormClosing, minimized, or simply behind other
        // windows.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    // ---------------------------------------------------------------- WebView2

    static bool RuntimeAvailable()
    {
        try
        {
            // A version string means a runtime is installed; an empty result or any exception
            // counts as missing.
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException) { return false; }
        catch { return false; }
    }

    async Task InitWebViewAsync()
    {
        // Without the runtime no control is created, so _web stays null, _webReady stays false,
        // and Reply ignores every message.
        if (!RuntimeAvailable())
        {
            ShowRuntimeMissing();
            return;
        }

        try
        {
            // Profile folder for the browser; it is created before the environment is pointed at
            // it.
            Directory.CreateDirectory(AppPaths.WebViewData);

            _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Bg };
            // BringToFront puts the control at the top of the z-order, which WinForms docks last,
            // so Fill takes only the space left under the top-docked banner.
            Controls.Add(_web);
            _web.BringToFront();

            // A null browser folder selects the installed runtime, and the second argument keeps
            // the browser profile in the app's own data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewData);
            await _web.EnsureCoreWebView2Async(env);
            // The form may close during the awaits; in that case nothing is wired up.
            if (IsDisposed) return;

            var core = _web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = true;
            core.Settings.IsWebMessageEnabled = true;

            // The guards and the bridge are attached, and _webReady is set, before the first
            // navigation, so the first page's links and messages are already handled.
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += OnProcessFailed;
            _webReady = true;

            core.Navigate("https://prisanix.au/pokeone/");
        }
        catch (Exception e)
        {
            // Logs the full exception but shows only its message; ShowError also removes the
            // half-built control.
            _log.Write("WebView2 init failed: " + e);
            ShowError("Couldn't start the web view.\n\n" + e.Message);
        }
    }

    /// <summary>
    /// Filled and brought to front like the web view, so the update banner can still appear above
    /// it.
    /// </summary>
    void ShowRuntimeMissing()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(40),
            BackColor = Theme.Bg,
            WrapContents = false
        };

        panel.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Theme.Accent,
            Font = Theme.UiFont(16, FontStyle.Bold),
            Text = "Microsoft Edge WebView2 Runtime is missing"
        });
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            ForeColor = Theme.Text,
            Font = Theme.UiFont(11),
            Margin = new Padding(0, 12, 0, 12),
            Text = "The League hub needs the free WebView2 Runtime from Microsoft (most Windows 10/11 PCs already have it).\n" +
                   "Install the Evergreen Runtime, then reopen PrisaNix. PokéOne time tracking keeps working in the tray meanwhile."
        });

        var link = new LinkLabel
        {
            AutoSize = true,
            Font = Theme.UiFont(11, FontStyle.Bold),
            Text = "Download the WebView2 Runtime (Evergreen bootstrapper)",
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.Text
        };
        link.LinkClicked += (_, _) => OpenExternal(WebView2RuntimeUrl);
        panel.Controls.Add(link);
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Theme.Muted,
            Font = Theme.UiFont(9),
            Margin = new Padding(0, 8, 0, 0),
            Text = WebView2RuntimeUrl
        });

        Controls.Add(panel);
        panel.BringToFront();
    }

    void ShowError(string text)
    {
        if (_web != null)
        {
            // Removes and disposes the web view so the error label is the only fill control;
            // nulling _web makes Reply and the pop-up handler see no view.
            Controls.Remove(_web);
            _web.Dispose();
            _web = null;
        }

        var label = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Theme.Text,
            BackColor = Theme.Bg,
            Font = Theme.UiFont(11),
            TextAlign = ContentAlignment.MiddleCenter,
            Text = text
        };
        Controls.Add(label);
        label.BringToFront();
    }

    void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        _log.Write($"WebView2 process failed: {e.ProcessFailedKind}");

        // Only renderer exits or hangs trigger a reload; every other failure kind is just logged.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
            e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            // The reload is posted to the UI thread's queue instead of running inside the event
            // callback; any error from Reload is swallowed, leaving the log entry as the only
            // trace.
            BeginInvoke(new Action(() =>
            {
                try { _web?.CoreWebView2?.Reload(); } catch { }
            }));
        }
    }

    /// <summary>Pure host check for the navigation guard.</summary>
    internal static bool IsLeagueUri(string uri)
    {
        // Only https on the league domain or a subdomain passes. IdnHost compares the punycode
        // form, and the leading dot in the suffix rejects hosts like "evilprisanix.au".
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;

        // Lowercasing lets mixed-case hosts match the lowercase literals below.
        var host = u.IdnHost.ToLowerInvariant();
        return host == "prisanix.au" || host.EndsWith(".prisanix.au", StringComparison.Ordinal);
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // League pages and about:blank load in place; anything else is cancelled and handed to
        // OpenExternal, which further limits the schemes.
        if (IsLeagueUri(e.Uri) || e.Uri == "about:blank")
        {
            return;
        }

        e.Cancel = true;
        OpenExternal(e.Uri);
    }

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening its own pop-up window, and
        // league targets load in this same view instead.
        e.Handled = true;
        if (IsLeagueUri(e.Uri))
            _web?.CoreWebView2?.Navigate(e.Uri);
        else
            OpenExternal(e.Uri);
    }

    void OpenExternal(string uri)
    {
        // Only absolute http, https and mailto URIs reach the shell; anything else, such as a file
        // link, is dropped silently.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeMailto)
            return;

        try
        {
            // UseShellExecute hands the URI to its default handler; the returned Process, possibly
            // null, is disposed at once because nothing waits on it.
            using var _ = Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            _log.Write("open external failed: " + e.Message);
        }
    }

    // ------------------------------------------------------------------ bridge

    async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Parsing has its own try block, so a malformed message or one from another origin is
        // dropped with no reply; only parsed messages get answered.
        JsonNode? id = null;
        string cmd;
        JsonElement args;

        try
        {
            // e.Source is the page that posted the message, so messages from any page outside the
            // league hosts are logged and ignored.
            if (!IsLeagueUri(e.Source))
            {
                _log.Write("bridge: ignored message from " + e.Source);
                return;
            }

            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cmd", out var cmdEl) ||
                cmdEl.ValueKind != JsonValueKind.String)
                return;

            // The id is copied into a JsonNode because JsonDocument elements become unusable once
            // doc is disposed; it may be any JSON value and is echoed back unchanged, or as null
            // when absent.
            if (root.TryGetProperty("id", out var idEl))
                id = JsonNode.Parse(idEl.GetRawText());

            cmd = cmdEl.GetString()!;
            // args is cloned for the same reason; a missing args leaves default, whose Undefined
            // kind Str treats as absent.
            args = root.TryGetProperty("args", out var a) ? a.Clone() : default;
        }
        catch (Exception ex)
        {
            _log.Write("bridge: bad message: " + ex.Message);
            return;
        }

        try
        {
            // Yield first: WebView2 calls this handler from inside its own
            // callback.
            await Task.Yield();
            var result = await HandleAsync(cmd, args);
            // A request such as {"id":7,"cmd":"pause"} gets {"id":7,"ok":true,"result":<status>};
            // a null result serializes as null.
            Reply(new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = JsonSerializer.SerializeToNode(result) });
        }
        catch (BridgeError be)
        {
            // BridgeError carries a short code such as bad_pin, which is sent without logging; any
            // other exception is also logged with its stack trace.
            Reply(new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = be.Message });
        }
        catch (Exception ex)
        {
            _log.Write($"bridge {cmd} failed: {ex}");
            Reply(new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = ex.Message });
        }
    }

    /// <summary>
    /// Maps a command name to a tracker call; the commands that change state answer with a fresh
    /// Status, and any other name throws unknown_cmd.
    /// </summary>
    async Task<object?> HandleAsync(string cmd, JsonElement args)
    {
        switch (cmd)
        {
            case "status":
                return _tracker.Status();

            case "setUser":
            {
                var who = Str(args, "who");
                var pin = Str(args, "pin");
                // who must pass Rules.IsPlayer and pin must be non-blank before SetUserAsync runs;
                // the null-forgiving operators rely on these checks.
                if (!Rules.IsPlayer(who))
                    throw new BridgeError("bad_who");
                if (string.IsNullOrWhiteSpace(pin))
                    throw new BridgeError("bad_pin");
                await _tracker.SetUserAsync(who!, pin!);
                return _tracker.Status();
            }

            case "pickGame":
                // The form is passed as owner only while it is visible; when it is hidden, null
                // goes instead.
                return _tracker.PickGame(Visible ? this : null);

            case "openPermissions":
                return new { opened = true };

            case "play":
                return _tracker.Play();

            case "pause":
                _tracker.Pause();
                return _tracker.Status();

            case "resume":
                _tracker.Resume();
                return _tracker.Status();

            case "sync":
                await _tracker.SyncNowAsync();
                return _tracker.Status();

            default:
                throw new BridgeError("unknown_cmd");
        }
    }

    static string? Str(JsonElement args, string name)
    {
        // A non-object args or a missing property gives null; numbers come back as raw text, so a
        // PIN sent as 1234 yields "1234", and any other kind gives null.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var el))
            return null;
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.GetRawText(),
            _ => null
        };
    }

    void Reply(JsonObject message)
    {
        // Drops replies once the form is disposed, before the view is ready, or after ShowError
        // has removed _web.
        if (IsDisposed || !_webReady || _web?.CoreWebView2 == null) return;
        try
        {
            _web.CoreWebView2.PostWebMessageAsJson(message.ToJsonString());
        }
        catch (Exception e)
        {
            _log.Write("bridge reply failed: " + e.Message);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes so the update service no longer holds this form through its handler.
            _updates.Found -= OnUpdateFound;
            _web?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Error codes returned over the web bridge.</summary>
    sealed class BridgeError : Exception
    {
        /// <summary>
        /// The code becomes the exception Message, which is what the reply's error field carries.
        /// </summary>
        public BridgeError(string code) : base(code) { }
    }
}
