/*
 * Lists the input-category tweaks as checkbox rows, lets the user toggle each one or apply a fixed
 * recommended set, and shows empty-state panels when no mice or keyboards are detected. The
 * constructor builds an id lookup and the first set of rows. Each toggle or batch apply runs the
 * tweak service on a worker thread, then returns to the UI thread to update the checkboxes and
 * show dialogs. Because rows are immutable snapshots, the list is rebuilt from the catalog
 * whenever other rows' states may have changed, with unlocked tweaks first and then by title.
 */
using System.Windows;
using System.Windows.Controls;
using BradaRo.Controls;
using BradaRo.Data;
using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class AdvancedView : UserControl
{
    /// <summary>
    /// Input tweaks applied together by the "Apply recommended" button.
    /// </summary>
    private static readonly string[] RecommendedIds =
    [
        "mouse-acceleration",
        "mouse-smoothing",
        "keyboard-repeat-rate",
        "keyboard-repeat-delay",
    ];

    /// <summary>
    /// Used by both click handlers and by ToRow to read each tweak's current state; the toggle and
    /// batch handlers call it from a worker thread.
    /// </summary>
    private readonly TweakService _tweakService = new();
    /// <summary>
    /// Also passed to ApplyWithConflicts so the service can look up the tweaks that conflict with
    /// the one being applied.
    /// </summary>
    private readonly Dictionary<string, Tweak> _tweaksById;

    /// <summary>
    /// Snapshot row for one tweak. Title/Description/IsEnabled/IsCheckBoxEnabled/LockOverlayVisibility
    /// captured when the list is built, swapped out wholesale whenever a toggle needs a re-render.
    /// </summary>
    private sealed class TweakRow
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public required string Description { get; init; }
        public required bool IsEnabled { get; init; }
        public required bool IsCheckBoxEnabled { get; init; }
        public required Visibility LockOverlayVisibility { get; init; }
    }

    public AdvancedView()
    {
        InitializeComponent();

        // ToDictionary throws if two catalog tweaks share an Id, so a duplicate stops the view
        // from being constructed.
        _tweaksById = TweakCatalog.All.ToDictionary(t => t.Id);

        // Input tweaks only.
        RecommendedList.ItemsSource = TweakCatalog.All
            .Where(t => t.Category == TweakCategory.Input)
            .Select(ToRow)
            .OrderByDescending(r => r.IsCheckBoxEnabled) // unlocked tweaks first
            .ThenBy(r => r.Title)
            .ToList();

        // Loaded fires again each time the view re-enters the visual tree, so the progress mark
        // and device detection repeat then.
        Loaded += AdvancedView_Loaded;
    }

    private async void AdvancedView_Loaded(object sender, RoutedEventArgs e)
    {
        QuickSetupProgressService.MarkAdvancedCompleted();

        // The two detections run one after the other. The awaits resume on the UI thread, which
        // the Visibility assignments below need.
        var mice = await Task.Run(InputDeviceService.DetectMice);
        var keyboards = await Task.Run(InputDeviceService.DetectKeyboards);

        MouseEmptyState.Visibility = mice.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        KeyboardEmptyState.Visibility = keyboards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private TweakRow ToRow(Tweak tweak)
    {
        // A locked tweak gets a disabled checkbox and a visible overlay, so the user can see it
        // but can't toggle it.
        var locked = TweaksView.IsTweakLocked(tweak);
        return new TweakRow
        {
            Id = tweak.Id,
            Title = tweak.Title,
            Description = tweak.Description,
            IsEnabled = _tweakService.IsEnabled(tweak.Id),
            IsCheckBoxEnabled = !locked,
            LockOverlayVisibility = locked ? Visibility.Visible : Visibility.Collapsed,
        };
    }

    private async void RecommendedToggle_Click(object sender, RoutedEventArgs e)
    {
        var checkBox = (CheckBox)sender;
        // The checkbox Tag must hold a catalog id. A missing or unknown id throws here.
        var tweak = _tweaksById[(string)checkBox.Tag];
        // By the time Click fires, IsChecked already holds the new state, so true means the user
        // is turning the tweak on.
        var turningOn = checkBox.IsChecked == true;

        // Confirmation is asked only when turning on an Advanced-risk tweak that has a warning.
        // Declining unchecks the box and never calls the service.
        if (turningOn
            && tweak.Risk == TweakRisk.Advanced
            && tweak.Warning is not null
            && !AppDialogWindow.Confirm(
                Window.GetWindow(this), tweak.Title, $"{tweak.Warning}\n\nApply this tweak?", "Yes", "No"))
        {
            checkBox.IsChecked = false;
            return;
        }

        // Disabling the box blocks a second click while the background call is in flight.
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
            // Restores the previous state. For example, a failed turn-on leaves the box unchecked.
            checkBox.IsChecked = !turningOn;
            AppDialogWindow.ShowError(
                Window.GetWindow(this), tweak.Title,
                $"Some parts of this tweak couldn't be applied:\n\n{result.Error}");
            return;
        }

        // The list is rebuilt only when conflicts were turned off, because their rows would
        // otherwise still show as checked.
        if (autoReverted.Count > 0)
        {
            RecommendedList.ItemsSource = TweakCatalog.All
                .Where(t => t.Category == TweakCategory.Input)
                .Select(ToRow)
                .OrderByDescending(r => r.IsCheckBoxEnabled)
                .ThenBy(r => r.Title)
                .ToList();
            AppDialogWindow.ShowInfo(
                Window.GetWindow(this), tweak.Title,
                $"Applied. Turned off {string.Join(", ", autoReverted.Select(t => t.Title))} - it conflicts with this tweak (see its warning).");
        }
    }

    private async void ApplyRecommended_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.IsEnabled = false;

        // All four ids are applied in order on one worker thread, and a failure does not stop the
        // rest. The results are gathered in local lists and returned as a tuple.
        var (failures, autoReverted) = await Task.Run(() =>
        {
            var localFailures = new List<string>();
            var localAutoReverted = new List<Tweak>();
            foreach (var id in RecommendedIds)
            {
                // The indexer throws if any RecommendedIds entry is not in the catalog.
                var result = _tweakService.ApplyWithConflicts(_tweaksById[id], _tweaksById);
                if (!result.Outcome.Success)
                {
                    localFailures.Add($"{_tweaksById[id].Title}: {result.Outcome.Error}");
                }
                // Conflicts reverted by an apply are recorded even when that apply failed.
                localAutoReverted.AddRange(result.AutoRevertedConflicts);
            }
            return (localFailures, localAutoReverted);
        });

        button.IsEnabled = true;

        // Refresh checkboxes (even on failure so partial successes show up)
        RecommendedList.ItemsSource = TweakCatalog.All
            .Where(t => t.Category == TweakCategory.Input)
            .Select(ToRow)
            .OrderByDescending(r => r.IsCheckBoxEnabled)
            .ThenBy(r => r.Title)
            .ToList();

        // When anything failed, only the error dialog is shown, even if conflicts were also turned
        // off.
        if (failures.Count > 0)
        {
            AppDialogWindow.ShowError(
                Window.GetWindow(this), "Apply recommended",
                $"Some recommended settings couldn't be applied:\n\n{string.Join("\n", failures)}");
        }
        else if (autoReverted.Count > 0)
        {
            // Distinct drops repeats when the same conflicting tweak is reported by more than one
            // apply.
            AppDialogWindow.ShowInfo(
                Window.GetWindow(this), "Apply recommended",
                $"Applied. Turned off {string.Join(", ", autoReverted.Distinct().Select(t => t.Title))} - it conflicts with one of these.");
        }
    }
}
