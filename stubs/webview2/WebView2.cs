// Stand-in for the WebView2 runtime and the Microsoft.Web.WebView2 Core/WinForms members that
// PrisaNix's MainForm calls; off Windows there is no browser engine to host. The control shows the
// address (Enter navigates), a line to send a web message from as the page would, and the
// replies the app posts back. Navigate raises NavigationStarting like the real control.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>This stand-in is its own runtime.</summary>
        public static string GetAvailableBrowserVersionString() => "stand-in";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2
    {
        readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        // No page runs here, so nothing opens windows or fails; the events exist for subscribers.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Source = uri;
            _view.ShowAddress(uri);
        }

        public void Reload() => Navigate(Source);

        public void PostWebMessageAsJson(string json) => _view.AddReply(json);

        internal void SendFromPage(string json)
        {
            if (Settings.IsWebMessageEnabled)
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public sealed class WebView2 : Control
    {
        readonly TextBox _address = new() { Dock = DockStyle.Top };
        readonly ListBox _replies = new() { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly TextBox _message = new() { Dock = DockStyle.Fill };

        public WebView2()
        {
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            var send = new Button { Text = "Send", Dock = DockStyle.Right, Width = 80 };
            var line = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            line.Controls.Add(_message);
            line.Controls.Add(send);
            // Docking lays out the last added control outermost.
            Controls.Add(_replies);
            Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 20, ForeColor = Color.Gray, Text = "Web message (JSON) from the page:" });
            Controls.Add(line);
            Controls.Add(_address);

            _address.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) CoreWebView2?.Navigate(_address.Text);
            };
            _message.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) Send();
            };
            send.Click += (_, _) => Send();
        }

        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        void Send()
        {
            CoreWebView2?.SendFromPage(_message.Text);
            _message.Clear();
        }

        internal void ShowAddress(string uri) => _address.Text = uri;

        internal void AddReply(string json) => _replies.Items.Add(json);
    }
}
