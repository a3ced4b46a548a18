/*
 * Hosts a web-based remote-control viewer in a WebView2 control and links it with native toolbar
 * controls. Init runs once the window has loaded: it creates the WebView2 core, sets a session
 * cookie from App.Api.Token, injects a startup script, subscribes to page messages, and only then
 * navigates. Messages from the page arrive in OnWebMessage, which either closes the window or
 * routes JSON to UpdateState (status, stats, monitor list) or OnChat. Toolbar handlers go the
 * other way through Amk, which runs window.__amk calls in the page. _coreReady and _suppressCombo
 * decide when those outgoing calls are allowed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TelriLio.Technician;

/// <summary>
/// Embedded remote-control viewer. Hosts the /session/[room] web experience inside WebView2,
/// with a native top bar for Blank / Lock / Screenshot / Tools / Chat / Monitor / Quality /
/// Fullscreen / Disconnect. The viewer talks to us through window.chrome.webview; we push
/// control commands back with window.__amk.* and get telemetry (frame rate, RTT, connection
/// path) as state messages.
/// </summary>
public partial class SessionWindow : Window
{
    /// <summary>
    /// Viewer address with embed=1 appended; it is only navigated to after the core is ready and
    /// the handlers are attached.
    /// </summary>
    private readonly string _url;
    /// <summary>
    /// Set only at the end of Init's setup; Amk and the combo handlers do nothing while it is
    /// false, because Web.CoreWebView2 is not usable before EnsureCoreWebView2Async completes.
    /// </summary>
    private bool _coreReady;
    /// <summary>
    /// True while UpdateState fills or selects combo items, so the SelectionChanged events this
    /// raises are not sent back to the viewer as quality or monitor commands.
    /// </summary>
    private bool _suppressCombo;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// UTC time of the first "live" state; null until then and never reset, so the duration counts
    /// from the first connection even across later reconnects.
    /// </summary>
    private DateTime? _startedAt;
    /// <summary>
    /// Starts at -1 so the first monitors array always rebuilds the combo, even an empty one (0
    /// differs from -1).
    /// </summary>
    private int _monitorCount = -1;

    // Fullscreen state
    private bool _fullscreen;
    /// <summary>
    /// Window chrome saved on entering fullscreen and put back on leaving it.
    /// </summary>
    private WindowStyle _prevStyle;
    private WindowState _prevState;
    private ResizeMode _prevResize;

    /// <summary>
    /// The open chat window, or null; its Closed handler clears this.
    /// </summary>
    private ChatWindow? _chat;

    public SessionWindow(string deviceName, string url)
    {
        InitializeComponent();
        DeviceLabel.Text = deviceName;
        // The separator depends on whether a query string already exists: ".../session/r" becomes
        // ".../session/r?embed=1", while ".../session/r?x=1" becomes "...?x=1&embed=1".
        _url = url + (url.Contains('?') ? "&" : "?") + "embed=1";

        // Creation properties take effect only if set before the core is created in Init; the
        // per-user folder under local app data holds the viewer's profile data, including the
        // injected cookie and local storage.
        Web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelriLio", "WebView2"),
        };

        _timer.Tick += (_, _) =>
        {
            if (_startedAt is DateTime s)
            {
                var e = DateTime.UtcNow - s;
                // Minutes are total, not wrapped at 60: 75 minutes 4 seconds shows as "75:04".
                DurationText.Text = $"{(int)e.TotalMinutes:00}:{e.Seconds:00}";
            }
        };
        // Escape only leaves fullscreen; in a normal window it does nothing.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && _fullscreen) ToggleFullscreen(); };
        // Init catches its own exceptions, so this async handler lets none escape.
        Loaded += async (_, _) => await Init();
        // A running timer is held by the dispatcher and would keep the closed window alive.
        Closed += (_, _) => _timer.Stop();
    }

    private async Task Init()
    {
        try
        {
            // Any failure from here on lands in the catch below, which leaves the loading panel
            // showing the error.
            await Web.EnsureCoreWebView2Async();
            var core = Web.CoreWebView2;

            // Inject the technician's session cookie so no browser hand-off is needed.
            var token = App.Api.Token ?? "";
            if (!string.IsNullOrEmpty(token))
            {
                var baseUri = new Uri(App.Api.BaseUrl);
                // Scoped to the API host and root path so it goes with every request to that host;
                // Secure follows the base URL scheme, so a plain-http base still receives it.
                var cookie = core.CookieManager.CreateCookie("am_session", token, baseUri.Host, "/");
                cookie.IsHttpOnly = true;
                cookie.IsSecure = baseUri.Scheme == "https";
                cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
                core.CookieManager.AddOrUpdateCookie(cookie);
            }

            // Mark the embedded app as signed in (the viewer's auth gate reads these) and
            // expose end() so we can close the window from the native bar.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "try{localStorage.setItem('telrilio_authed','1');" +
                "localStorage.setItem('telrilio_authed_at',String(Date.now()));}catch(e){}" +
                "window.__TELRILIO_DESKTOP__=true;" +
                "window.__TELRILIO_END_SESSION=function(){window.chrome.webview.postMessage('end');};");

            // Handlers are attached before Source is set so the first page's messages and its
            // navigation completion are not missed.
            core.WebMessageReceived += OnWebMessage;
            // Hides the loading overlay on every completion, successful or failed.
            core.NavigationCompleted += (_, _) => Loading.Visibility = Visibility.Collapsed;
            _coreReady = true;
            Web.Source = new Uri(_url);
        }
        catch (Exception e)
        {
            LoadingSub.Text = "Couldn't start the remote viewer.\n" + e.Message;
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string raw;
        // A message posted as a non-string value makes TryGetWebMessageAsString throw; such
        // messages are dropped.
        try { raw = e.TryGetWebMessageAsString() ?? ""; }
        catch { return; }
        // The plain string "end" comes from __TELRILIO_END_SESSION; every other message is JSON.
        if (raw == "end") { Close(); return; }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Messages without "t" are ignored; a "t" that is not a string makes GetString throw,
            // which the catch below swallows.
            var t = root.TryGetProperty("t", out var tv) ? tv.GetString() : null;
            if (t == "state") UpdateState(root);
            else if (t == "chat" && root.TryGetProperty("text", out var ct)) OnChat(ct.GetString() ?? "");
        }
        catch { /* ignore malformed messages */ }
    }

    // ── State from the viewer ───────────────────────────────────────────────

    private void UpdateState(JsonElement s)
    {
        // Checks the type again so this method acts only on state messages, whatever the caller.
        if (!s.TryGetProperty("t", out var tv) || tv.GetString() != "state") return;
        var status = s.TryGetProperty("status", out var stv) ? stv.GetString() : null;
        bool live = status == "live";

        // Online resource when live, Offline when closed, and a fixed RGB colour for any other or
        // missing status.
        ConnDot.Fill = live ? (System.Windows.Media.Brush)Application.Current.Resources["Online"]
                     : status == "closed" ? (System.Windows.Media.Brush)Application.Current.Resources["Offline"]
                     : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 166, 35));

        // Only the first live state starts the timer; later ones leave the start time alone.
        if (live && _startedAt == null) { _startedAt = DateTime.UtcNow; _timer.Start(); }

        int? fps = Num(s, "fps"), rtt = Num(s, "rttMs");
        var path = s.TryGetProperty("path", out var pv) ? pv.GetString() : null;
        var res = s.TryGetProperty("resolution", out var rv) ? rv.GetString() : null;
        // Example: status live, fps 30, rttMs 42, resolution "1920x1080", no path gives "Connected
        // ·   30 fps   ·   42 ms   ·   1920x1080"; a path of "unknown" is also left out.
        var bits = new List<string> { live ? "Connected" : status == "closed" ? "Disconnected" : "Connecting…" };
        if (fps is int f) bits.Add($"{f} fps");
        if (rtt is int r) bits.Add($"{r} ms");
        if (!string.IsNullOrEmpty(path) && path != "unknown") bits.Add(path!);
        if (!string.IsNullOrEmpty(res)) bits.Add(res!);
        StatsText.Text = string.Join("   ·   ", bits);

        // The list is rebuilt only when the entry count changes; an update with the same count but
        // other names keeps the old items.
        if (s.TryGetProperty("monitors", out var mv) && mv.ValueKind == JsonValueKind.Array)
        {
            int count = mv.GetArrayLength();
            if (count != _monitorCount)
            {
                _monitorCount = count;
                _suppressCombo = true;
                MonitorCombo.Items.Clear();
                int d = 0;
                foreach (var m in mv.EnumerateArray())
                {
                    int idx = m.TryGetProperty("index", out var iv) ? iv.GetInt32() : 0;
                    string name;
                    // Index 0 (or a missing index) is labelled by its name or "All monitors";
                    // other entries are numbered by position among non-zero entries, so indices
                    // 0,1,2 with 2 primary give "All monitors", "Monitor 1", "Monitor 2
                    // (primary)".
                    if (idx == 0) name = m.TryGetProperty("name", out var nm) ? nm.GetString() ?? "All monitors" : "All monitors";
                    else
                    {
                        d++;
                        name = m.TryGetProperty("primary", out var pm) && pm.ValueKind == JsonValueKind.True
                            ? $"Monitor {d} (primary)" : $"Monitor {d}";
                    }
                    // Tag keeps the viewer's index, which Monitor_Changed sends back and the
                    // selection loop below matches against.
                    MonitorCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = name, Tag = idx });
                }
                // Hidden when there is one entry or none.
                MonitorCombo.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
                _suppressCombo = false;
            }
            if (s.TryGetProperty("current", out var cv) && cv.ValueKind == JsonValueKind.Number)
            {
                // Selects the item whose Tag equals current; with no match the selection stays as
                // it was.
                int cur = cv.GetInt32();
                _suppressCombo = true;
                foreach (System.Windows.Controls.ComboBoxItem item in MonitorCombo.Items)
                    if ((int)item.Tag == cur) { MonitorCombo.SelectedItem = item; break; }
                _suppressCombo = false;
            }
        }
    }

    /// <summary>
    /// Absent or non-numeric fields give null; a fractional or out-of-range number makes GetInt32
    /// throw, which reaches OnWebMessage's catch and drops the rest of that update.
    /// </summary>
    private static int? Num(JsonElement s, string name) =>
        s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    // ── Controls → viewer ───────────────────────────────────────────────────

    private async void Amk(string call)
    {
        // Commands issued before the core is ready are dropped, not queued.
        if (!_coreReady) return;
        // The "window.__amk &&" guard turns the call into a no-op if the page has not defined
        // __amk yet.
        try { await Web.CoreWebView2.ExecuteScriptAsync("window.__amk && window.__amk." + call); }
        catch { /* viewer gone; session ends via state/leave handling */ }
    }

    private void Blank_Changed(object sender, RoutedEventArgs e)
        => Amk("blank(" + (BlankBtn.IsChecked == true ? "true" : "false") + ")");

    private void Lock_Changed(object sender, RoutedEventArgs e)
        => Amk("lock(" + (LockBtn.IsChecked == true ? "true" : "false") + ")");

    private void Screenshot_Click(object sender, RoutedEventArgs e) => Amk("screenshot()");
    private void Tools_Click(object sender, RoutedEventArgs e) => Amk("tools()");

    private void Quality_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_coreReady || _suppressCombo) return;
        if (QualityCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            Amk("quality('" + (item.Content?.ToString() ?? "Auto").ToLowerInvariant() + "')");
    }

    private void Monitor_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_coreReady || _suppressCombo) return;
        if (MonitorCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is int idx)
            Amk("monitor(" + idx + ")");
    }

    /// <summary>
    /// The window is not closed here; closing is left to the plain "end" message handled in
    /// OnWebMessage.
    /// </summary>
    private void End_Click(object sender, RoutedEventArgs e) => Amk("end()");
    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        if (ChatBtn.IsChecked == true) OpenChat();
        else _chat?.Close();
    }

    private void OpenChat()
    {
        // Only one chat window exists at a time; asking again brings the current one forward.
        if (_chat != null) { _chat.Activate(); return; }

        // Outgoing chat text reaches the viewer through Amk as a single-quoted JS string, escaped
        // by JsEscape.
        _chat = new ChatWindow(text => Amk("chat('" + JsEscape(text) + "')")) { Owner = this };
        _chat.Closed += (_, _) =>
        {
            _chat = null;
            // Keeps the toolbar toggle in step when the chat window is closed on its own.
            ChatBtn.IsChecked = false;
        };
        // Park it just under the toolbar, against the right edge.
        _chat.Left = Math.Max(0, Left + Width - _chat.Width - 24);
        _chat.Top = Top + 64;
        _chat.Show();
    }

    private void OnChat(string text)
    {
        if (_chat == null)
        {
            // The client opened chat; surface our window so we don't miss it.
            ChatBtn.IsChecked = true;
            OpenChat();
        }
        // After OpenChat, _chat is set, so the text is always shown.
        _chat?.AddIncoming(text);
    }

    /// <summary>
    /// Backslashes are escaped first so those added for quotes are not doubled; "a'b\r\nc" becomes
    /// a\'b c, keeping the script on one line.
    /// </summary>
    private static string JsEscape(string s) =>
        s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", " ").Replace("\r", "");

    private void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            // Saving all three lets leaving fullscreen restore the exact prior look, including a
            // window that was already maximized.
            _prevStyle = WindowStyle; _prevState = WindowState; _prevResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _fullscreen = true;
        }
        else
        {
            WindowStyle = _prevStyle; ResizeMode = _prevResize; WindowState = _prevState;
            _fullscreen = false;
        }
    }
}
