using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BradaRo.Controls;
using BradaRo.Data;
using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Views;

/// <summary>
/// The page of one tweak category (MainWindow's Category:&lt;name&gt; keys).
/// </summary>
public partial class TweaksView : UserControl
{
    private readonly TweakCategory _category;
    private readonly TweakService _tweakService = new();
    private readonly Dictionary<string, Tweak> _tweaksById;

    /// <summary>
    /// Snapshot row for one tweak, read when the list is built and swapped out wholesale whenever a
    /// toggle needs a re-render.
    /// </summary>
    private sealed class TweakRow
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public required string Description { get; init; }
        public required string RiskText { get; init; }
        public required Brush RiskBrush { get; init; }
        public required Brush RiskMutedBrush { get; init; }
        public required string? Warning { get; init; }
        public required Visibility WarningVisibility { get; init; }
        public required Visibility RestartVisibility { get; init; }
        public required bool IsEnabled { get; init; }
        public required bool IsCheckBoxEnabled { get; init; }
        public required Visibility LockOverlayVisibility { get; init; }
    }

    public static bool IsTweakLocked(Tweak tweak) => tweak.IsPremium && !Session.HasLicense;

    public TweaksView(TweakCategory category)
    {
        InitializeComponent();

        _category = category;
        // Conflicts can sit in other categories, so the lookup holds the whole catalog.
        _tweaksById = TweakCatalog.All.ToDictionary(t => t.Id);

        TitleText.Text = category == TweakCategory.Input ? "Peripherals" : category.ToString();
        NvidiaCard.Visibility = category == TweakCategory.Graphics ? Visibility.Visible : Visibility.Collapsed;
        LatencyCard.Visibility = category == TweakCategory.Network ? Visibility.Visible : Visibility.Collapsed;

        var premiumLocked = !Session.HasLicense;
        NvidiaPremiumButton.IsEnabled = !premiumLocked;
        NvidiaPremiumLockOverlay.Visibility = premiumLocked ? Visibility.Visible : Visibility.Collapsed;

        // Built each time the page is shown: Game Boost, the assistant and other pages apply the same
        // ids while this kept page is hidden.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) RebuildRows(); };
    }

    private void RebuildRows()
    {
        TweakList.ItemsSource = TweakCatalog.All
            .Where(t => t.Category == _category && !t.HiddenFromTweaksList)
            .Select(ToRow)
            .OrderByDescending(r => r.IsCheckBoxEnabled) // unlocked tweaks first
            .ThenBy(r => r.Title)
            .ToList();
    }

    /// <summary>
    /// Lock state and enabled state are read once here; the row does not update until the list is
    /// rebuilt.
    /// </summary>
    private TweakRow ToRow(Tweak tweak)
    {
        var locked = IsTweakLocked(tweak);
        var (text, brushKey, mutedKey) = tweak.Risk switch
        {
            TweakRisk.Safe => ("Safe", "Brush.Risk.Safe", "Brush.Risk.SafeMuted"),
            TweakRisk.Caution => ("Caution", "Brush.Risk.Caution", "Brush.Risk.CautionMuted"),
            _ => ("Advanced", "Brush.Risk.Advanced", "Brush.Risk.AdvancedMuted"),
        };
        return new TweakRow
        {
            Id = tweak.Id,
            Title = tweak.Title,
            Description = tweak.Description,
            RiskText = text,
            RiskBrush = (Brush)FindResource(brushKey),
            RiskMutedBrush = (Brush)FindResource(mutedKey),
            Warning = tweak.Warning,
            WarningVisibility = tweak.Warning is null ? Visibility.Collapsed : Visibility.Visible,
            RestartVisibility = tweak.RequiresRestart ? Visibility.Visible : Visibility.Collapsed,
            IsEnabled = _tweakService.IsEnabled(tweak.Id),
            IsCheckBoxEnabled = !locked,
            LockOverlayVisibility = locked ? Visibility.Visible : Visibility.Collapsed,
        };
    }

    private async void TweakToggle_Click(object sender, RoutedEventArgs e)
    {
        var checkBox = (CheckBox)sender;
        var tweak = _tweaksById[(string)checkBox.Tag];
        var turningOn = checkBox.IsChecked == true;

        if (turningOn
            && tweak.Risk == TweakRisk.Advanced
            && tweak.Warning is not null
            && !AppDialogWindow.Confirm(
                Window.GetWindow(this), tweak.Title, $"{tweak.Warning}\n\nApply this tweak?", "Yes", "No"))
        {
            // The one-way binding does not reset the box after a declined confirmation.
            checkBox.IsChecked = false;
            return;
        }

        // Disabled while the service call runs so a second click cannot start an overlapping apply
        // or revert on the same tweak.
        checkBox.IsEnabled = false;

        IReadOnlyList<Tweak> autoReverted = [];
        TweakActionResult result;
        if (turningOn)
        {
            var applyResult = await Task.Run(() => _tweakService.ApplyWithConflicts(tweak, _tweaksById));
            result = applyResult.Outcome;
            autoReverted = applyResult.AutoRevertedConflicts;
        }
        else
        {
            result = await Task.Run(() => _tweakService.Revert(tweak));
        }

        checkBox.IsEnabled = true;

        if (!result.Success)
        {
            // The click has already flipped the box; put back the state it had before.
            checkBox.IsChecked = !turningOn;
            AppDialogWindow.ShowError(
                Window.GetWindow(this), tweak.Title,
                $"Some parts of this tweak couldn't be applied:\n\n{result.Error}");
            return;
        }

        if (autoReverted.Count > 0)
        {
            // Rows are snapshots, so a conflict turned off shows only once the list is rebuilt.
            RebuildRows();
            AppDialogWindow.ShowInfo(
                Window.GetWindow(this), tweak.Title,
                $"Applied. Turned off {string.Join(", ", autoReverted.Select(t => t.Title))} - it conflicts with this tweak (see its warning).");
        }
    }

    private async void NvidiaBasic_Click(object sender, RoutedEventArgs e)
    {
        // Basic replaces the premium profile, so the premium flag is cleared with it.
        await ImportNvidiaProfileAsync("Basic", NvidiaProfileService.ImportBasic, premium: false);
    }

    private async void NvidiaPremium_Click(object sender, RoutedEventArgs e)
    {
        if (!Session.HasLicense)
            return;
        // The flag lets AccessGrantRevoker put Basic back if the licence ends.
        await ImportNvidiaProfileAsync("Performance", NvidiaProfileService.ImportPremium, premium: true);
    }

    private async Task ImportNvidiaProfileAsync(string profileName, Func<NvidiaProfileImportResult> import, bool premium)
    {
        NvidiaBasicButton.IsEnabled = false;
        NvidiaPremiumButton.IsEnabled = false;

        var result = await Task.Run(() =>
        {
            // Extracting the tools and writing the flag can throw; an async void handler must not.
            try
            {
                var imported = import();
                if (imported.Success)
                    _tweakService.SetFlag(NvidiaProfileService.PremiumProfileFlagId, premium);
                return imported;
            }
            catch (Exception ex)
            {
                return new NvidiaProfileImportResult { Success = false, Error = ex.Message };
            }
        });

        NvidiaBasicButton.IsEnabled = true;
        NvidiaPremiumButton.IsEnabled = Session.HasLicense;

        var title = $"NVIDIA {profileName} profile";
        if (result.Success)
            AppDialogWindow.ShowInfo(Window.GetWindow(this), title, $"The {profileName} profile was imported into the NVIDIA driver.");
        else
            AppDialogWindow.ShowError(Window.GetWindow(this), title, $"The profile couldn't be imported:\n\n{result.Error}");
    }

    private async void LatencyCheck_Click(object sender, RoutedEventArgs e)
    {
        LatencyCheckButton.IsEnabled = false;
        LatencyResultText.Visibility = Visibility.Visible;

        LatencyResultText.Text = "Measuring idle ping…";
        // Same sample count and spacing as the loaded measurement, so the two are comparable.
        var idle = await Task.Run(() => NetworkLatencyProbe.MeasurePingAverage(samples: 10, delayMs: 250));

        double? loaded = null;
        if (idle is not null)
        {
            LatencyResultText.Text = "Measuring ping under load…";
            loaded = await Task.Run(NetworkLatencyProbe.MeasureLoadedPingAsync);
        }

        if (idle is double idleMs && loaded is double loadedMs)
        {
            // Noise can make the loaded average a little lower; that is no rise at all.
            var bloat = Math.Max(0, loadedMs - idleMs);
            var (grade, text) = NetworkLatencyProbe.GradeBloat(bloat);
            LatencyResultText.Text =
                $"Idle ping: {idleMs:0} ms\nLoaded ping: {loadedMs:0} ms\nDifference: +{bloat:0} ms\nGrade {grade}: {text}";
        }
        else
        {
            LatencyResultText.Text = "Couldn't measure - the ping got no reply. Check your connection and try again.";
        }

        LatencyCheckButton.IsEnabled = true;
    }
}
