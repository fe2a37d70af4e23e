using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BradaRo.Controls;
using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Views;

/// <summary>
/// The app's main window: the sidebar with every page and the account area, and one host that
/// shows the current page. Pages are made on first visit and kept, so each keeps its state.
/// </summary>
public partial class MainWindow : Window
{
    private const string CategoryKeyPrefix = "Category:";

    private readonly Dictionary<string, FrameworkElement> _pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RadioButton> _navEntries = new(StringComparer.Ordinal);
    private string? _currentKey;
    private RadioButton? _highlightedEntry;

    public MainWindow()
    {
        InitializeComponent();
        foreach (var entry in NavPanel.Children.OfType<RadioButton>())
            _navEntries[(string)entry.Tag] = entry;

        RefreshAccount();
        // WelcomeWindow may show a window that was never prepared; Home is then built here.
        Loaded += (_, _) => PrepareInitialPage();
    }

    /// <summary>Builds and shows the Home page before the window is shown, so it opens ready.</summary>
    public void PrepareInitialPage()
    {
        if (_currentKey is null) Navigate("Home");
    }

    private void NavEntry_Click(object sender, RoutedEventArgs e) =>
        Navigate((string)((RadioButton)sender).Tag);

    private void Navigate(string key)
    {
        if (!_pages.TryGetValue(key, out var page))
        {
            page = CreatePage(key);
            _pages[key] = page;
        }

        _currentKey = key;
        PageHost.Content = page;
        if (_navEntries.TryGetValue(key, out var entry)) entry.IsChecked = true;

        // The assistant only asks for highlights while it is visible; once it is left, a glow it
        // left behind would point at nothing.
        if (key != "AiAssistant") SetHighlight(null);
    }

    private FrameworkElement CreatePage(string key)
    {
        if (key.StartsWith(CategoryKeyPrefix, StringComparison.Ordinal))
            return new TweaksView(Enum.Parse<TweakCategory>(key[CategoryKeyPrefix.Length..]));

        switch (key)
        {
            case "Home":
                var home = new HomeView();
                home.NavigateRequested += Navigate;
                return home;
            case "AiAssistant":
                var assistant = new AiAssistantView();
                assistant.NavigateRequested += Navigate;
                assistant.HighlightRequested += SetHighlight;
                return assistant;
            case "GameBoost": return new GameBoostView();
            case "Advanced": return new AdvancedView();
            case "ColorPanel": return new ColorPanelView();
            case "Apps": return new AppsView();
            case "Debloat": return new DebloatView();
            case "Backups": return new BackupsView();
            case "PowerPlan": return new PowerPlanView();
            case "Equalizer": return new EqualizerView();
            case "Bios": return new BiosConfigurationView();
            case "Hardware": return new HardwareView();
            default: throw new ArgumentException($"Unknown page key \"{key}\".", nameof(key));
        }
    }

    /// <summary>Lights up the sidebar entry of <paramref name="category"/>; null clears it.</summary>
    private void SetHighlight(TweakCategory? category)
    {
        if (_highlightedEntry is not null)
        {
            _highlightedEntry.ClearValue(EffectProperty);
            _highlightedEntry.ClearValue(BorderBrushProperty);
            _highlightedEntry = null;
        }

        if (category is null || !_navEntries.TryGetValue(CategoryKeyPrefix + category, out var entry))
            return;

        var accent = (SolidColorBrush)FindResource("Brush.Accent.Base");
        entry.Effect = new DropShadowEffect { Color = accent.Color, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 };
        entry.BorderBrush = accent;
        _highlightedEntry = entry;
    }

    private void RefreshAccount()
    {
        var name = Session.Username;
        UserNameText.Text = name;
        UserInitialText.Text = name[..1].ToUpperInvariant();

        // Same plan names as HomeView's account card.
        var plan = Session.IsBoosterSession ? "Booster"
                 : Session.HasLicense ? (Session.Product ?? "Pro")
                 : "Free";
        PlanText.Text = Session.HasLicense && Session.LicenseExpiresAt is { } expires
            ? $"{plan} · until {expires.ToLocalTime():d}"
            : plan;
    }

    private void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        if (new EnterLicenseWindow { Owner = this }.ShowDialog() != true) return;

        RefreshAccount();
        RefreshLockedPages();
    }

    /// <summary>
    /// Drops the kept pages that show the licence (lock overlays, Home's plan label), so the next
    /// visit builds them with the new state; the current page is rebuilt now. ColorPanel stays:
    /// it checks the licence on every Loaded, and a new one would show default sliders while the
    /// screen keeps the applied effect.
    /// </summary>
    private void RefreshLockedPages()
    {
        // Detaching first lets the current page run its Unloaded clean-up (timers, monitors).
        PageHost.Content = null;

        var stale = _pages.Keys
            .Where(key => key.StartsWith(CategoryKeyPrefix, StringComparison.Ordinal)
                          || key is "Home" or "Advanced" or "PowerPlan")
            .ToList();
        foreach (var key in stale) _pages.Remove(key);

        if (_currentKey is not null) Navigate(_currentKey);
    }

    private async void ResetDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Session.AccessToken))
        {
            AppDialogWindow.ShowError(this, "Couldn't reset device", "Your login session is missing. Sign out and sign in again.");
            return;
        }

        // Disabled during the call so a second click cannot send a second reset.
        ResetDeviceButton.IsEnabled = false;
        try
        {
            var result = await SupabaseLicenseService.ResetDeviceAsync(Session.AccessToken);
            if (result.Success)
            {
                // This PC gives the licence up; a key left stored would be activated here again by
                // the next start's restore.
                Session.Product = null;
                Session.LicenseExpiresAt = null;
                if (SessionStore.TryLoad() is { } stored)
                    SessionStore.Save(stored with { LicenseKey = null });
                AccessGrantRevoker.RevertAll();
                RefreshAccount();
                RefreshLockedPages();
                AppDialogWindow.ShowInfo(this, "Device reset", "Your licence is no longer tied to this computer. You can now activate it on another one.");
                return;
            }

            var message = SupabaseLicenseService.FriendlyLicenseError(result.Error);
            if (result.NextAllowedAt is { } nextAllowed)
                message += $"\n\nNext reset possible: {nextAllowed.ToLocalTime():g}.";
            AppDialogWindow.ShowError(this, "Couldn't reset device", message);
        }
        catch (Exception)
        {
            AppDialogWindow.ShowError(this, "Couldn't reset device", "The license server could not be reached. Check your connection and try again.");
        }
        finally
        {
            ResetDeviceButton.IsEnabled = true;
        }
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SessionStore.Clear();
        Session.Clear();

        var login = new LoginWindow(null);
        // Set before closing this window so the application still has a main window.
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }
}
