using System.Windows;
using System.Windows.Threading;

namespace TelriLio.Technician;

/// <summary>
/// "Customer on the line" / SOS flow: the technician types the 9-digit code from the caller's
/// screen. If the code is currently active, the backend asks the customer to allow or deny
/// this request; we poll until it's approved (→ open the session) or denied.
/// </summary>
public partial class SosWindow : Window
{
    private bool _busy;
    private string _requestId = "";
    private string _code = "";
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };

    public SosWindow()
    {
        InitializeComponent();
        // An unparsable base URL keeps the placeholder text from the XAML.
        try { LinkText.Text = new Uri(App.Api.BaseUrl).Host + "/sos"; } catch { /* keep default */ }
        // A slow poll can overlap the next tick, because the timer keeps running while the await
        // is pending; PollStatus drops an answer that arrives after polling stopped.
        _poll.Tick += async (_, _) => await PollStatus();
        Loaded += (_, _) => CodeBox.Focus();
        Closed += (_, _) => _poll.Stop();
    }

    private string Digits =>
        new string(CodeBox.Text.Where(char.IsDigit).ToArray());

    // ── Code entry: strip non-digits, format as 3 3 3 ────────────────────────

    private void Code_Changed(object sender, RoutedEventArgs e)
    {
        var d = Digits;
        // Extra digits are dropped, so pasting 12 digits keeps the first 9.
        if (d.Length > 9) d = d.Substring(0, 9);
        // Groups the digits as 3-3-3, e.g. "1234567" becomes "123 456 7".
        string formatted = d.Length <= 3 ? d :
                           d.Length <= 6 ? $"{d.Substring(0,3)} {d.Substring(3,d.Length-3)}" :
                                             $"{d.Substring(0,3)} {d.Substring(3,3)} {d.Substring(6,d.Length-6)}";
        if (CodeBox.Text != formatted)
        {
            // Restore caret to roughly the same digit position.
            int digitsBeforeCaret = CodeBox.Text.Substring(0, Math.Min(CodeBox.CaretIndex, CodeBox.Text.Length))
                .Count(char.IsDigit);
            // Setting Text runs this handler again; the second pass finds the text already
            // formatted and stops there.
            CodeBox.Text = formatted;
            int i = 0, seen = 0;
            while (i < formatted.Length && seen < digitsBeforeCaret)
            {
                if (char.IsDigit(formatted[i])) seen++;
                i++;
            }
            CodeBox.CaretIndex = i;
        }
        // Connect is enabled only for exactly nine digits while no request is running.
        ConnectBtn.IsEnabled = d.Length == 9 && !_busy;
    }

    private async void Code_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter && ConnectBtn.IsEnabled)
            await Connect();
    }

    // ── Connect-by-code ──────────────────────────────────────────────────────

    private void SetStatus(string text, string dotResource)
    {
        StatusText.Text = text;
        StatusDot.Fill = (System.Windows.Media.Brush)Application.Current.Resources[dotResource];
    }

    private async Task Connect()
    {
        if (_busy) return;
        var digits = Digits;
        if (digits.Length != 9) return;
        _busy = true;
        ConnectBtn.IsEnabled = false;

        try
        {
            var r = await App.Api.SosConnectAsync(digits);
            if (r.State == "approved" && !string.IsNullOrEmpty(r.Room))
            {
                OpenSession(r.Room!, r.JoinToken);
                return;
            }
            if (r.State == "pending" && !string.IsNullOrEmpty(r.RequestId))
            {
                _requestId = r.RequestId!;
                _code = digits;
                SetStatus("Waiting for the customer to click Allow…", "Faint");
                _poll.Start();
                // _busy stays true, so typing can't re-enable Connect until PollStatus or Reset
                // settles the request.
                return; // stay busy until resolved
            }
            Reset("Unexpected response — try again.");
        }
        catch (UnauthorizedAccessException) { Reset("Your session expired. Please sign in again."); }
        catch (ApiException ex)
        {
            Reset(string.IsNullOrWhiteSpace(ex.Body) ? "Invalid or expired code — ask for the code on their screen now."
                                                     : char.ToUpper(ex.Body[0]) + ex.Body[1..]);
        }
        catch (Exception)
        {
            Reset("Couldn't reach the server — check your connection and try again.");
        }
    }

    private async Task PollStatus()
    {
        if (string.IsNullOrEmpty(_requestId)) return;
        try
        {
            // Polls with the code that Connect sent, whatever the box holds now.
            var r = await App.Api.SosConnectStatusAsync(_code, _requestId);
            // Polling stopped while this answer was awaited (cancelled, or an earlier tick
            // already opened the session): it is no longer wanted.
            if (!_poll.IsEnabled) return;
            switch (r.State)
            {
                case "approved":
                    // An approval without a room keeps polling instead of opening an empty
                    // session.
                    if (!string.IsNullOrEmpty(r.Room))
                    {
                        _poll.Stop();
                        OpenSession(r.Room!, r.JoinToken);
                    }
                    break;
                case "denied":
                    _poll.Stop();
                    Reset("The customer denied the request.");
                    break;
                case "expired":
                    _poll.Stop();
                    Reset("The code expired — ask for the code currently on their screen.");
                    break;
                // "pending" → keep polling
            }
        }
        // A refused session or request won't mend itself by polling, so the wait ends here.
        catch (UnauthorizedAccessException) { _poll.Stop(); Reset("Your session expired. Please sign in again."); }
        catch (ApiException) { _poll.Stop(); Reset("The code expired — ask for the code currently on their screen."); }
        catch { /* transient network error — try again next tick */ }
    }

    private void Reset(string message)
    {
        _busy = false;
        _requestId = "";
        SetStatus(message, "Accent");
        ConnectBtn.IsEnabled = Digits.Length == 9;
    }

    private void OpenSession(string room, string? joinToken)
    {
        // Cookie auth (injected by SessionWindow); the join token is passed along when present.
        var url = $"{App.Api.BaseUrl}/session/sos?room={room}";
        // Only the token is escaped; room goes into the URL as received.
        if (!string.IsNullOrEmpty(joinToken)) url += "&token=" + Uri.EscapeDataString(joinToken);
        var win = new SessionWindow("SOS session", url);
        win.Show();
        // The session window is shown before this one closes so the app always has a window open.
        Close();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e) => await Connect();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
