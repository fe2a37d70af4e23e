using System.Windows;
using System.Windows.Input;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class LoginWindow : Window
{
    /// <param name="failureReason">Why the saved session could not be restored; null when there
    /// was none or the reason is unknown.</param>
    public LoginWindow(string? failureReason)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(failureReason))
        {
            ReasonText.Text = failureReason;
            ReasonPanel.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => EmailBox.Focus();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>No other window is open while signing in, so closing ends the app.</summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        var email = EmailBox.Text.Trim();
        if (email.Length == 0 || PasswordBox.Password.Length == 0)
        {
            ShowError("Enter your email and password.");
            return;
        }

        // Disabled during the await so a second click cannot start a second sign-in or sign-up.
        ContinueButton.IsEnabled = false;
        try
        {
            var auth = await SupabaseLicenseService.CreateOrSignInAsync(email, PasswordBox.Password);
            if (!auth.Success || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                ShowError(auth.Error ?? "Sign-in failed. Try again.");
                return;
            }

            StartSession(auth.AccessToken, auth.RefreshToken, auth.UserId, email);
        }
        catch (Exception)
        {
            // The shared client throws on an unreachable server or after its 20-second timeout.
            ShowError("Could not reach the server. Check your connection and try again.");
            return;
        }
        finally
        {
            ContinueButton.IsEnabled = true;
        }

        // Set before closing this window so the application still has a main window.
        var welcome = new WelcomeWindow();
        Application.Current.MainWindow = welcome;
        welcome.Show();
        Close();
    }

    private static void StartSession(string accessToken, string? refreshToken, string? userId, string email)
    {
        Session.AccessToken = accessToken;
        Session.RefreshToken = refreshToken;
        Session.UserId = userId;
        Session.Username = email.Split('@')[0];
        Session.Product = null;
        Session.LicenseExpiresAt = null;

        // A licence key that the start's restore could not activate (e.g. the server was down)
        // stays stored for this user, so the next start's restore retries it.
        var stored = SessionStore.TryLoad();
        var licenseKey = string.Equals(stored?.Username, Session.Username, StringComparison.OrdinalIgnoreCase)
            ? stored!.LicenseKey
            : null;

        // Sign-in may return no refresh token (only the access token is required), and then there
        // is nothing to restore from at the next launch.
        if (refreshToken is not null)
            SessionStore.Save(new SessionStore.StoredSession(refreshToken, licenseKey, Session.Username));
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
