using System.Windows;

namespace TelriLio.Technician;

/// <summary>The technician's devices, and the way to every other window after sign-in.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The access password is asked for before anything of the account is shown.
            if ((await App.Api.AccessStatusAsync()).Configured && !await UnlockAsync())
            {
                Close();
                return;
            }
            DeviceList.ItemsSource = await App.Api.DevicesAsync();
        }
        catch (UnauthorizedAccessException)
        {
            // The saved token was rejected: forget it and sign in again.
            TokenStore.Clear();
            App.Api.Token = null;
            new LoginWindow().Show();
            Close();
        }
        catch (Exception)
        {
            ErrorText.Text = "Couldn't reach the server. Check your connection.";
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private async Task<bool> UnlockAsync()
    {
        var remembered = AccessStore.Load();
        if (remembered is not null && await App.Api.UnlockAsync(remembered) == UnlockOutcome.Ok) return true;
        return new AccessUnlockDialog { Owner = this }.ShowDialog() == true;
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        var device = (Device)((FrameworkElement)sender).DataContext;
        new SessionWindow(device.Name, $"{App.Api.BaseUrl}/session/{Uri.EscapeDataString(device.Id)}").Show();
    }

    private void Sos_Click(object sender, RoutedEventArgs e) => new SosWindow { Owner = this }.Show();

    private void AccessPassword_Click(object sender, RoutedEventArgs e) =>
        new AccessPasswordDialog { Owner = this }.ShowDialog();
}
