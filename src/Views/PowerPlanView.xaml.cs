/*
 * Drives a WPF view of four power-plan cards, applying or reverting schemes through
 * PowerPlanService on background threads and remembering the card the user applied in a text file
 * under the common application data folder. The constructor loads that saved card and locks the
 * two Pro cards when the session lacks a Pro license. On Loaded, CPU detection runs and then the
 * active scheme is read. Each card click goes through ToggleScheme, which applies or reverts,
 * saves the selection and then calls RefreshActiveSchemeAsync to check the saved card against the
 * active scheme and redraw every card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using BradaRo.Controls;
using BradaRo.Services;

namespace BradaRo.Views
{
    public partial class PowerPlanView : UserControl
    {
        // Persists the card the user explicitly applied.
        private static readonly string SelectedCardPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BradaRo", "power-plan-card.txt");
        /// <summary>
        /// The comparison is ordinal, so trimmed file text must match a name exactly, case
        /// included; "laptopsaver" loads as no selection.
        /// </summary>
        private static readonly HashSet<string> ValidCardNames =
            new(StringComparer.Ordinal) { "LaptopSaver", "DesktopBoost", "LaptopPro", "DesktopPro" };

        /// <summary>
        /// Null means no card is selected, otherwise it holds one of ValidCardNames; after
        /// construction only ToggleScheme and RefreshActiveSchemeAsync change it, and each persists
        /// the new value.
        /// </summary>
        private string? _selectedCard;

        public PowerPlanView()
        {
            InitializeComponent();
            _selectedCard = LoadSelectedCard();
            // The lock state is computed here from Session.HasProLicense, when the view is
            // constructed.
            RefreshLock();
            Loaded += PowerPlanView_Loaded;
        }

        private async void PowerPlanView_Loaded(object sender, RoutedEventArgs e)
        {
            // Detection runs off the UI thread; CpuNameText is set after the await, back on the UI
            // thread.
            await Task.Run(SystemInfo.Detect);
            CpuNameText.Text = SystemInfo.CpuName;
            await RefreshActiveSchemeAsync();
        }

        private void RefreshLock()
        {
            // When locked, each Pro card gets its own blur of radius 18, a visible overlay and a
            // disabled apply button; with a license all three are undone.
            var locked = !Session.HasProLicense;

            LaptopProBlurTarget.Effect = locked ? new System.Windows.Media.Effects.BlurEffect { Radius = 18 } : null;
            LaptopProLockOverlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            LaptopProApplyButton.IsEnabled = !locked;

            DesktopProBlurTarget.Effect = locked ? new System.Windows.Media.Effects.BlurEffect { Radius = 18 } : null;
            DesktopProLockOverlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            DesktopProApplyButton.IsEnabled = !locked;
        }

        private static string? LoadSelectedCard()
        {
            try
            {
                // Trim drops a trailing newline; a missing file or any read error falls to the
                // catch and yields null.
                var text = File.ReadAllText(SelectedCardPath).Trim();
                return ValidCardNames.Contains(text) ? text : null;
            }
            catch
            {
                return null;
            }
        }

        private static void SaveSelectedCard(string? cardName)
        {
            try
            {
                // Deleting the file makes the next LoadSelectedCard return null.
                if (cardName is null)
                {
                    File.Delete(SelectedCardPath);
                    return;
                }

                // The folder is created before writing; any failure is swallowed, so the selection
                // simply isn't persisted.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SelectedCardPath)!);
                File.WriteAllText(SelectedCardPath, cardName);
            }
            catch
            {
            }
        }

        private async void ApplyLaptopSaver_Click(object sender, RoutedEventArgs e)
        {
            // Both non-Pro cards apply the high-performance scheme, while both Pro cards apply the
            // CPU-tuned scheme.
            await ToggleScheme(LaptopSaverApplyButton, "LaptopSaver", PowerPlanService.ApplyHighPerformance);
        }

        private async void ApplyDesktopBoost_Click(object sender, RoutedEventArgs e)
        {
            await ToggleScheme(DesktopBoostApplyButton, "DesktopBoost", PowerPlanService.ApplyHighPerformance);
        }

        private async void ApplyLaptopPro_Click(object sender, RoutedEventArgs e)
        {
            await ToggleScheme(LaptopProApplyButton, "LaptopPro", PowerPlanService.ApplyCpuTunedScheme);
        }

        private async void ApplyDesktopPro_Click(object sender, RoutedEventArgs e)
        {
            await ToggleScheme(DesktopProApplyButton, "DesktopPro", PowerPlanService.ApplyCpuTunedScheme);
        }

        /// <summary>
        /// If this card is the current selection, a second click reverts to Balanced instead
        /// of re-applying. Buttons are labelled "Apply" again once the change has run.
        /// </summary>
        private async Task ToggleScheme(Button button, string cardName, Func<PowerPlanResult> applyScheme)
        {
            // Read before any await, so the click's meaning is fixed by the selection at click
            // time.
            var isThisCardCurrentlySelected = _selectedCard == cardName;

            button.IsEnabled = false;
            button.Content = isThisCardCurrentlySelected ? "Reverting..." : "Applying...";

            var result = isThisCardCurrentlySelected
                ? await Task.Run(PowerPlanService.RevertToBalanced)
                : await Task.Run(applyScheme);

            // The button is restored whether the call succeeded or not.
            button.IsEnabled = true;
            button.Content = "Apply";

            // On failure the selection, the saved file and the card display are all left as they
            // were.
            if (!result.Success)
            {
                AppDialogWindow.ShowError(Window.GetWindow(this),
                    "Couldn't change power plan",
                    result.Error ?? "powercfg reported an error for an unknown reason.");
                return;
            }

            // With LaptopPro selected, clicking LaptopPro reverts and clears the selection;
            // clicking DesktopBoost instead applies high performance and selects DesktopBoost.
            _selectedCard = isThisCardCurrentlySelected ? null : cardName;
            SaveSelectedCard(_selectedCard);
            await RefreshActiveSchemeAsync();
        }

        /// <summary>
        /// Reads the current scheme from powercfg and updates the status pills. A persisted
        /// selection is dropped when the scheme its card applied is no longer active.
        /// </summary>
        private async Task RefreshActiveSchemeAsync()
        {
            var result = await Task.Run(PowerPlanService.GetActiveScheme);

            // Shows "Unknown" when the read failed or returned no name.
            ActiveSchemeText.Text = result.Success && result.ActiveSchemeName is not null
                ? result.ActiveSchemeName
                : "Unknown";

            // Each logo shows only for its own vendor; any other value hides both.
            var detectedVendor = PowerPlanService.GetActiveCpuTunedVendor(result);
            AmdLogoIcon.Visibility = detectedVendor == PowerPlanService.CpuVendor.Amd ? Visibility.Visible : Visibility.Collapsed;
            IntelLogoIcon.Visibility = detectedVendor == PowerPlanService.CpuVendor.Intel ? Visibility.Visible : Visibility.Collapsed;

            var cpuTunedSchemeActive = PowerPlanService.IsCpuTunedSchemeActive(result);
            var highPerformanceActive = PowerPlanService.IsHighPerformanceActive(result);

            // No selection needs no check; Pro cards need the CPU-tuned scheme active, the others
            // high performance. A saved DesktopBoost with Balanced now active gives false and
            // clears the card.
            var detectedFromScheme = _selectedCard switch
            {
                null => true,
                "LaptopPro" or "DesktopPro" => cpuTunedSchemeActive,
                _ => highPerformanceActive,
            };
            // A failed read proves nothing, so the saved card is kept.
            if (result.Success && !detectedFromScheme)
            {
                _selectedCard = null;
                SaveSelectedCard(null);
            }

            // With a card selected, that card is active and the other three dimmed; with none, all
            // four are inactive and undimmed.
            SetCardState(LaptopSaverCard, LaptopSaverStatusDot, LaptopSaverStatusText,
                isActive: _selectedCard == "LaptopSaver", isDimmed: _selectedCard is not null && _selectedCard != "LaptopSaver");
            SetCardState(DesktopBoostCard, DesktopBoostStatusDot, DesktopBoostStatusText,
                isActive: _selectedCard == "DesktopBoost", isDimmed: _selectedCard is not null && _selectedCard != "DesktopBoost");
            SetCardState(LaptopProCard, LaptopProStatusDot, LaptopProStatusText,
                isActive: _selectedCard == "LaptopPro", isDimmed: _selectedCard is not null && _selectedCard != "LaptopPro");
            SetCardState(DesktopProCard, DesktopProStatusDot, DesktopProStatusText,
                isActive: _selectedCard == "DesktopPro", isDimmed: _selectedCard is not null && _selectedCard != "DesktopPro");
        }

        private static void SetCardState(Border card, Ellipse dot, TextBlock statusLabel, bool isActive, bool isDimmed)
        {
            statusLabel.Text = isActive ? "Active" : "Inactive";
            // Active cards get the Brush.Risk.Safe dot and accent border, inactive ones the
            // tertiary dot and a transparent border.
            dot.Fill = (System.Windows.Media.Brush)Application.Current.FindResource(
                isActive ? "Brush.Risk.Safe" : "Brush.Text.Tertiary");
            card.BorderBrush = isActive
                ? (System.Windows.Media.Brush)Application.Current.FindResource("Brush.Accent.Base")
                : System.Windows.Media.Brushes.Transparent;
            // Dimming is independent of isActive, and every call passes dimmed only for a card
            // that isn't active.
            card.Opacity = isDimmed ? 0.5 : 1.0;
        }
    }
}
