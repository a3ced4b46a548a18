using System.Windows;

namespace TelriLio.Technician;

// Sets, changes, or removes the *technician's* own access password (the
// plaintext password the browser extension prompts for). Setting or changing
// it is not immediate: the server flags it pending and emails an approval
// link — the app says so and waits. Set + confirm, min 6 characters.
// Mode (first set vs. change/remove) is decided by the server's status.
public partial class AccessPasswordDialog : Window
{
    private bool _configured;

    public AccessPasswordDialog()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            CurrentBox.Focus();
            try
            {
                // The dialog's mode comes only from the server's status. If this call fails, the
                // first-set text and the hidden Remove button from the XAML stay as they are.
                var st = await App.Api.AccessStatusAsync();
                _configured = st.Configured;
                ApplyMode(st);
            }
            catch { /* status unknown — Save still surfaces any error */ }
        };
    }

    private void ApplyMode(AccessStatus st)
    {
        if (st.Configured)
        {
            IntroText.Text =
                "Change or remove your access password. For security, changes must be approved " +
                "by your account owner from an email before they take effect.";
            NewLabel.Text = "NEW ACCESS PASSWORD";
            RemoveBtn.Visibility = Visibility.Visible;
            SaveBtn.Content = "Request change";
        }
        // Pending is checked separately from Configured, so this notice can appear in either mode.
        // The inputs stay enabled while it shows.
        if (st.Pending)
            ShowStatus("A change is already awaiting your account owner's approval.", error: false);
    }

    // Save: the set (first time) or change (already set) is held pending until
    // the account owner approves the emailed link. Remember it locally either way.
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var current = CurrentBox.Password;
        var pin = NewBox.Password;
        var confirm = ConfirmBox.Password;

        // The rules are checked in order: account password, then length, then match. Only the
        // first rule that fails is shown.
        if (string.IsNullOrEmpty(current)) { ShowStatus("Enter your account password.", error: true); return; }
        if (pin.Length < 6) { ShowStatus("The access password must be at least 6 characters.", error: true); return; }
        if (pin != confirm) { ShowStatus("The two access passwords don't match.", error: true); return; }

        // Disabled while the request is in flight so another click can't send a duplicate request.
        SaveBtn.IsEnabled = false;
        try
        {
            var r = await App.Api.SetAccessPasswordAsync(current, pin);
            if (!r.Ok)
            {
                ShowStatus(r.Error ?? "Couldn't update the access password.", error: true);
                return;
            }
            // A pending result means nothing has changed yet. The new password is therefore not
            // stored on this device or used to unlock.
            if (r.Pending)
            {
                ShowStatus(
                    "Change requested. Your account owner has been emailed to approve it; it won't take effect until they do.",
                    error: false);
                DisableInputs();
                return;
            }
            // Immediate change (e.g. there wasn't one set yet): remember + unlock.
            AccessStore.Save(pin);
            await App.Api.UnlockAsync(pin);
            ShowStatus("Access password set and remembered on this device — you won't be asked for it here again.", error: false);
            DisableInputs();
        }
        catch
        {
            ShowStatus("Couldn't reach the server. Try again.", error: true);
        }
        finally
        {
            // After a success DisableInputs has turned the boxes off, and the button stays off
            // with them so the same request can't be sent again.
            SaveBtn.IsEnabled = CurrentBox.IsEnabled;
        }
    }

    // Remove: also pending on approval. Requires the account password.
    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var current = CurrentBox.Password;
        if (string.IsNullOrEmpty(current))
        {
            ShowStatus("Enter your account password to remove the access password.", error: true);
            return;
        }
        RemoveBtn.IsEnabled = false;
        try
        {
            var r = await App.Api.RemoveAccessPasswordAsync(current);
            if (!r.Ok)
            {
                ShowStatus(r.Error ?? "Couldn't remove the access password.", error: true);
                return;
            }
            // A successful removal is always reported as awaiting approval. AccessStore is left
            // untouched here.
            ShowStatus("Removal requested. Your account owner has been emailed to approve it.", error: false);
            DisableInputs();
        }
        catch
        {
            ShowStatus("Couldn't reach the server. Try again.", error: true);
        }
        finally
        {
            // After a success DisableInputs has turned the boxes off, and the button stays off
            // with them so the same request can't be sent again.
            RemoveBtn.IsEnabled = CurrentBox.IsEnabled;
        }
    }

    private void DisableInputs()
    {
        // Called after a successful request. Nothing in this class enables the password boxes
        // again.
        CurrentBox.IsEnabled = NewBox.IsEnabled = ConfirmBox.IsEnabled = false;
        SaveBtn.IsEnabled = RemoveBtn.IsEnabled = false;
    }

    private void ShowStatus(string msg, bool error)
    {
        StatusText.Text = msg;
        // Both keys must resolve to a Brush in the application resources.
        StatusText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[
            error ? "Accent" : "Muted"];
        StatusBox.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
