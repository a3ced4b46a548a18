using System.Windows;

namespace TelriLio.Technician;

public partial class App : Application
{
    public static ApiClient Api { get; } =
        new(Environment.GetEnvironmentVariable("TELRILIO_URL") ?? "https://remote.example");

    public static string Version { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A token kept by "Keep me signed in" skips the sign-in window; MainWindow sends the
        // technician back to it if the server rejects the token.
        var token = TokenStore.Load();
        if (token is null)
        {
            new LoginWindow().Show();
            return;
        }
        Api.Token = token;
        new MainWindow().Show();
    }
}
