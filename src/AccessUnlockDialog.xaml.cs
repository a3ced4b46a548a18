using System.Windows;
using System.Windows.Input;

namespace TelriLio.Technician;

// The technician's own access password, checked by the server.
// "Remember on this device" keeps it in AccessStore so they
// aren't asked on every launch.
public partial class AccessUnlockDialog : Window
{
    public AccessUnlockDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => PinBox.Focus();
    }

    private void Pin_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the click handler. Unlock is not IsDefault, so this is the only keyboard
        // route to unlocking; it is skipped while the button is off for a request in flight.
        if (e.Key == Key.Enter && UnlockBtn.IsEnabled) Unlock_Click(sender, e);
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        var pin = PinBox.Password;
        // An empty entry is ignored silently and no error is shown.
        if (string.IsNullOrEmpty(pin)) return;

        UnlockBtn.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var outcome = await App.Api.UnlockAsync(pin);
            if (outcome == UnlockOutcome.Ok)
            {
                // Only a successful unlock gets here. Leaving the box unticked clears any password
                // remembered earlier.
                if (RememberBox.IsChecked == true) AccessStore.Save(pin);
                else AccessStore.Clear();
                DialogResult = true;
            }
            else
            {
                // Any outcome other than Ok or WrongPin is reported as a connection problem.
                ShowError(outcome == UnlockOutcome.WrongPin
                    ? "Incorrect access password. Try again."
                    : "Couldn't reach the server. Check your connection and try again.");
            }
        }
        finally
        {
            UnlockBtn.IsEnabled = true;
        }
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
        PinBox.SelectAll();
        PinBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
