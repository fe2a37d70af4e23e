/*
 * Collects a license key, checks it against the signed-in session and activates it through the
 * license service. The activate handler first rejects a blank key or a missing access token
 * locally. It then awaits the claim call, and on success copies the returned product and expiry
 * into Session. When a refresh token exists, it saves the session with the trimmed key, then
 * closes with a true dialog result. Every failure is shown in the error text and leaves the dialog
 * open for another try.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class EnterLicenseWindow : Window
{
    public EnterLicenseWindow()
    {
        InitializeComponent();
        // Focus is set on Loaded so the caret lands in the key box once the window is shown.
        Loaded += (_, _) => LicenseBox.Focus();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove may only run while the left button is down, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Hides any earlier error so a retry starts with nothing shown.
        ErrorText.Visibility = Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(LicenseBox.Text))
        {
            ErrorText.Text = "Enter your license key.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        if (string.IsNullOrWhiteSpace(Session.AccessToken))
        {
            ErrorText.Text = "Your login session is missing. Log out and sign in again.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // The button is disabled for the await so a second click cannot start a parallel
        // activation. The finally block re-enables it on every path, including the early return on
        // a failed result.
        ActivateButton.IsEnabled = false;
        try
        {
            var result = await SupabaseLicenseService.ClaimAndActivateAsync(Session.AccessToken, LicenseBox.Text);
            if (!result.Success)
            {
                ErrorText.Text = SupabaseLicenseService.FriendlyLicenseError(result.Error);
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // These fields are only written after a successful claim.
            Session.Product = result.Product;
            Session.LicenseExpiresAt = result.ExpiresAt;

            // Persist the session together with the activated license key.
            if (Session.RefreshToken is not null)
                SessionStore.Save(new SessionStore.StoredSession(Session.RefreshToken, LicenseBox.Text.Trim(), Session.Username));

            // A true DialogResult tells the ShowDialog caller that activation succeeded.
            DialogResult = true;
            Close();
        }
        catch (Exception)
        {
            // Any exception from the service call, such as a network error, ends up here with a
            // generic message.
            ErrorText.Text = "Activation failed. Check your connection and try again.";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }
}
