/*
 * Signs a technician in through a two-step flow on a single form. The first submit sends email and
 * password; if the server asks for a second factor, the returned token is kept and the next submit
 * sends it with the typed code instead. On success the token and user are stored on the shared API
 * object, the token is saved when Remember is checked, the main window opens and this one closes.
 * The _busy flag and the disabled button stop overlapping submits while a request runs.
 */
using System;
using System.Windows;

namespace TelriLio.Technician;

/// <summary>Email/password sign-in for techs; handles the optional second-factor step.</summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Set once the server asks for a second factor; from then on Submit calls VerifyMfaAsync and
    /// SetBusy labels the button "Verify". Nothing here sets it back to null.
    /// </summary>
    private string? _mfaToken;
    private bool _busy;

    public LoginWindow()
    {
        InitializeComponent();
        VersionText.Text = "TelriLio v" + App.Version;
        Loaded += (_, _) => EmailBox.Focus();
    }

    private void Field_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) Submit_Click(sender, e);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        HideError();
        try
        {
            var api = App.Api;
            LoginResult result;
            if (_mfaToken is not null)
                result = await api.VerifyMfaAsync(_mfaToken, CodeBox.Text.Trim());
            else
                result = await api.LoginAsync(EmailBox.Text.Trim(), PwBox.Password);

            if (!string.IsNullOrEmpty(result.Token))
            {
                api.Token = result.Token;
                api.Me = result.User;
                if (RememberBox.IsChecked == true) TokenStore.Save(result.Token);
                new MainWindow().Show();
                Close();
            }
            else if (result.MfaRequired && !string.IsNullOrEmpty(result.MfaToken))
            {
                _mfaToken = result.MfaToken;
                CredPanel.Visibility = Visibility.Collapsed;
                MfaPanel.Visibility = Visibility.Visible;
                SubmitBtn.Content = "Verify";
                CodeBox.Focus();
            }
            else if (result.MfaSetupRequired)
            {
                ShowError("Two-factor setup is required. Please finish it in the web console, then sign in here.");
            }
            else
            {
                ShowError(result.Error ?? "Sign-in failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from either call land here, and the finally block still re-enables the
            // button for another try.
            ShowError("Couldn't reach TelriLio. Check your connection. (" + ex.Message + ")");
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SubmitBtn.IsEnabled = !busy;
        SubmitBtn.Content = busy ? "Please wait…" : (_mfaToken is not null ? "Verify" : "Continue");
    }

    private void ShowError(string msg) { ErrorText.Text = msg; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
