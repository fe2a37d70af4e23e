/*
 * Runs the firmware export through BiosSettingsService on a background task, keeps the raw
 * exported lines and the parsed settings side by side, and wraps each setting in a SettingRow for
 * the grid. The sidebar's selected category and the search box narrow _allRows to the rows shown,
 * through ApplySearch. Each edit rewrites _lines in memory through static service helpers, and
 * Apply sends a copy of _lines to Import after a confirmation. A successful export has to come
 * first: the edit, recommend and apply handlers return early while _lines is still null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BradaRo.Controls;
using BradaRo.Models;
using BradaRo.Services;
namespace BradaRo.Views
{
    /// <summary>
    /// Viewer and editor for the motherboard's current BIOS configuration (via AMI SCEWIN). It exports
    /// the current setup, lists every parameter by category with search, lets each option or value be
    /// changed, can fill in recommended values, and writes the edited setup back to firmware on Apply.
    /// </summary>
    public partial class BiosConfigurationView : UserControl
    {
        /// <summary>
        /// Instance used for Export and Import; the per-setting edits and the recommended fill-in
        /// go through static service methods instead.
        /// </summary>
        private readonly BiosSettingsService _service = new();

        // All parameters currently loaded, regardless of category filter or search text; _selectedCategory
        // decides which subset is actually shown in the grid (see CategoryList/ApplySearch).
        private List<SettingRow> _allRows = new();

        /// <summary>
        /// Raw exported text lines, null until the first successful export; edits rewrite these
        /// lines, and Apply imports them.
        /// </summary>
        private List<string>? _lines;
        /// <summary>
        /// Parsed settings from the same export as _lines; both are assigned together and handed
        /// together to ApplyRecommended.
        /// </summary>
        private List<BiosSetting>? _settings;

        /// <summary>
        /// Compared by plain string equality in ApplySearch; the value equal to AllCategoriesLabel
        /// means no category filter.
        /// </summary>
        private string _selectedCategory = AllCategoriesLabel;
        /// <summary>
        /// After BuildCategoryList the first entry is always the All Settings entry, followed by
        /// the non-empty categories.
        /// </summary>
        private List<CategoryEntry> _categoryEntries = new();
        /// <summary>
        /// Serves as both the sidebar label and the no-filter marker; ClassifyCategory never
        /// returns it, so no row carries it as a category.
        /// </summary>
        private const string AllCategoriesLabel = "All Settings";

        public BiosConfigurationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Asks for confirmation first, then shows an info or error dialog depending on the success
        /// flag the service returns, with the service's message as text.
        /// </summary>
        private void AddDefenderExclusion_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            bool confirmed = AppDialogWindow.Confirm(window,
                "Add Defender exclusion?",
                "This adds BradaRo' own install folder to Windows Defender's exclusion list, so the bundled BIOS tool and its drivers don't get quarantined. Files in that folder won't be scanned by Defender until you remove the exclusion again.",
                ok: "Add exclusion");
            if (!confirmed) return;

            var (success, message) = DefenderExclusionService.AddAppFolderExclusion();
            if (success) AppDialogWindow.ShowInfo(window, "Exclusion added", message);
            else AppDialogWindow.ShowError(window, "Couldn't add exclusion", message);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // Resets the view and disables search and both apply buttons before the export starts.
            // On failure they stay disabled and the results stay hidden, while the previous _lines
            // and _settings are left as they were.
            StatusText.Text = "";
            EmptyState.Visibility = Visibility.Visible;
            ResultsScrollViewer.Visibility = Visibility.Collapsed;
            SearchBox.IsEnabled = false;
            ApplyButton.IsEnabled = false;
            ApplyRecommendedButton.IsEnabled = false;

            // Export runs on the thread pool so the window stays responsive; the await resumes on
            // the UI thread, where the controls below may be touched.
            var result = await Task.Run(() => _service.Export());

            // Success alone is not enough, because lines and settings are both needed later; any
            // missing part shows the log instead.
            if (!result.Success || result.Lines is null || result.Settings is null)
            {
                StatusText.Text = "Export failed.\n\n" + result.Log;
                return;
            }

            _lines = result.Lines;
            _settings = result.Settings;
            // Rows are rebuilt from scratch and the filter returns to All Settings; the search
            // text is not cleared, so an existing query still narrows the new rows.
            _allRows = _settings.Select(ToRow).ToList();
            _selectedCategory = AllCategoriesLabel;
            SearchBox.IsEnabled = true;
            ApplyButton.IsEnabled = true;
            ApplyRecommendedButton.IsEnabled = true;

            EmptyState.Visibility = Visibility.Collapsed;
            ResultsScrollViewer.Visibility = Visibility.Visible;
            CategoryPanel.Visibility = Visibility.Visible;
            // BuildCategoryList runs before ApplySearch so the All Settings entry is highlighted
            // when the grid is filled for the reset category.
            BuildCategoryList();
            ApplySearch();
        }

        private void ApplyRecommended_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to fill in before an export has loaded both lists.
            if (_lines is null || _settings is null) return;

            BiosRecommendedResult result = BiosSettingsService.ApplyRecommended(_lines, _settings);
            // Rows are rebuilt from _settings after the call so the grid reflects the current
            // selections; BuildCategoryList is not called again, so the sidebar counts stay those
            // of the export.
            _allRows = _settings.Select(ToRow).ToList();
            ApplySearch();

            var summary = new StringBuilder();
            // For example, AppliedCount 3 with two already-matched entries reads "Set 3 setting(s)
            // to their recommended value. (2 already matched.)".
            summary.Append(result.AppliedCount > 0
                ? $"Set {result.AppliedCount} setting(s) to their recommended value."
                : "Nothing to change - already matches the recommended values.");
            if (result.AlreadySet.Count > 0) summary.Append($" ({result.AlreadySet.Count} already matched.)");
            if (result.NotFoundOnThisBoard.Count > 0) summary.Append($"\n\nNot found on this board's BIOS (skipped, nothing touched): {string.Join(", ", result.NotFoundOnThisBoard)}.");
            summary.Append("\n\nThis only fills in the selections below - nothing is written to firmware until you click \"Apply changes to BIOS\".");

            AppDialogWindow.ShowInfo(Window.GetWindow(this), "Recommended settings", summary.ToString());
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_lines is null) return;

            var confirmed = AppDialogWindow.Confirm(Window.GetWindow(this),
                "Apply changes to BIOS?",
                "This writes directly to your motherboard's firmware. Incorrect values can prevent your PC from booting. Make sure you've exported a backup and are confident in every change before continuing.",
                ok: "Apply");
            if (!confirmed) return;

            // Disabled during the import so a second click cannot start another one; it is enabled
            // again whatever the result.
            ApplyButton.IsEnabled = false;
            // A copy, since edits made while the import runs change _lines on the UI thread.
            var lines = new List<string>(_lines);
            var result = await Task.Run(() => _service.Import(lines));
            ApplyButton.IsEnabled = true;

            // On failure the dialog shows the first non-blank line of the log, or a generic
            // message when the log is blank.
            if (result.Success) AppDialogWindow.ShowInfo(Window.GetWindow(this), "Applied", "BIOS settings updated. Some changes may need a restart to take effect.");
            else AppDialogWindow.ShowError(Window.GetWindow(this), "Apply failed", FirstLine(result.Log) is { Length: > 0 } line ? line : "SCEWIN reported an error. Check that the system supports this tool.");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearch();
        }

        /// <summary>
        /// Best-guess category from the parameter's own wording, using keyword rules in priority
        /// order - checked top to bottom, first match wins.
        /// </summary>
        private static readonly (string Name, string[] Keywords)[] CategoryRules =
        {
            ("CPU & Performance", new[] { "cpu", "core ", " core", "cache", "c-state", "cstate", "turbo", "prefetch", "hyper-threading", "hyperthreading", " smt", "multiplier", "clock", "frequency", "thermal", "tdp", "avx", "virtualization", "vt-d", "vt-x", "iommu", "svm", "overclock", "voltage", "vcore" }),
            ("Memory", new[] { "memory", "dram", "dimm", " ram ", "xmp", "expo", "timing", "cas latency", "mem ", "memclk", "infinity fabric" }),
            ("Power & Battery", new[] { "power", "battery", "sleep", " wake", "s3 ", "s4 ", "s5 ", "aspm", "standby", "resume", " plug", "apm", "eup" }),
            ("Graphics", new[] { "graphics", "gpu", "igpu", " vga", "display", "hdmi", "displayport", " dp ", "video", "multi-monitor", "iommu graphics" }),
            ("Storage & USB", new[] { "sata", "nvme", "ahci", "raid", "usb", "storage", "disk", "hdd", "ssd", "m.2", "nvm express" }),
            ("Network", new[] { "network", " lan", "wlan", "wifi", "wi-fi", "bluetooth", "ethernet", "wake on lan", "mac address", "pxe" }),
            ("Boot & System", new[] { "boot", "uefi", "csm", "secure boot", "post ", "numlock", "num lock", "legacy", "bios ", "setup ", "administrator password", "user password" }),
            // Anything left unmatched above falls through to "Miscellaneous", which is always listed last.
        };

        /// <summary>
        /// Padding with spaces lets keywords with a leading or trailing space match at the very
        /// start or end of the question. For example, "RAM Speed" becomes " ram speed ", which
        /// contains " ram ". Rule order decides ties: "Memory Power Down" matches no CPU keyword,
        /// so it lands in Memory and never reaches Power &amp; Battery.
        /// </summary>
        private static string ClassifyCategory(string question)
        {
            var haystack = " " + question.ToLowerInvariant() + " ";
            foreach (var (name, keywords) in CategoryRules)
            {
                if (keywords.Any(k => haystack.Contains(k, StringComparison.Ordinal))) return name;
            }

            return "Miscellaneous";
        }

        private void BuildCategoryList()
        {
            // Number of rows per category name, used both to drop empty categories and to show the
            // counts.
            var counts = _allRows.GroupBy(r => r.Category).ToDictionary(g => g.Key, g => g.Count());

            // Keeps the order of CategoryRules with Miscellaneous last, and skips any category
            // that has no rows.
            var ordered = CategoryRules.Select(r => r.Name).Append("Miscellaneous")
                .Where(counts.ContainsKey)
                .Select(name => new CategoryEntry { Name = name, Count = counts[name] })
                .ToList();

            // For example, 40 rows split 30 CPU and 10 unmatched give All Settings (40), CPU &
            // Performance (30), Miscellaneous (10), with the first entry marked as selected.
            _categoryEntries = new() { new CategoryEntry { Name = AllCategoriesLabel, Count = _allRows.Count } };
            _categoryEntries.AddRange(ordered);
            _categoryEntries.First().IsSelected = true;

            CategoryList.ItemsSource = _categoryEntries;
        }

        private void CategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Only reacts to an element whose DataContext is a sidebar entry; any other sender is
            // ignored.
            if (sender is not FrameworkElement { DataContext: CategoryEntry entry }) return;

            // Reference equality leaves exactly one entry selected, even if two entries shared a
            // name.
            foreach (var c in _categoryEntries) c.IsSelected = ReferenceEquals(c, entry);
            _selectedCategory = entry.Name;
            ApplySearch();
        }

        private void ApplySearch()
        {
            // Category filtering comes first, then the trimmed query is matched case-insensitively
            // against the question or the help text; rows without help text match only on the
            // question.
            var query = SearchBox.Text.Trim();
            IEnumerable<SettingRow> filtered = _selectedCategory == AllCategoriesLabel ? _allRows : _allRows.Where(r => r.Category == _selectedCategory);

            if (!string.IsNullOrEmpty(query))
            {
                filtered = filtered.Where(r => r.Question.Contains(query, StringComparison.OrdinalIgnoreCase) || r.HelpText?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);
            }

            var shown = filtered.ToList();
            SettingsList.ItemsSource = shown;
            // For example, a single Memory match gives "Memory · 1 parameter".
            CategoryHeaderText.Text = $"{_selectedCategory} · {shown.Count} parameter{(shown.Count == 1 ? "" : "s")}";

            // Fresh result set - always start back at the top, instead of wherever the previous
            // category/search left the list scrolled.
            ResultsScrollViewer.ScrollToTop();
        }

        // Every parameter from the SCEWIN export becomes one row. A two-option on/off parameter is
        // shown as a toggle, any other parameter with options as a dropdown of labels, and a free
        // value as a text box. Each edit only rewrites the exported lines in memory; nothing reaches
        // the firmware until Apply sends the whole setup back.
        private void OptionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_lines is null) return;
            // SelectedIndex -1 means the combo has no selection, so there is no option to write.
            if (sender is not ComboBox { Tag: SettingRow row, SelectedIndex: >= 0 } combo) return;

            // ItemsSource binding to OptionLabels (List<string>) means SelectedIndex already equals
            // the option's real position in Source.Options - no separate "display index" mapping needed.
            BiosSettingsService.SetOptionSelected(_lines, row.Source, combo.SelectedIndex);
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // The checked state maps to option 1 and unchecked to option 0, matching ToRow, which
            // only makes a toggle when option 0 is an off label and option 1 an on label. The new
            // label is pushed to the row so the text next to the switch follows the click.
            if (_lines is null) return;
            if (sender is not CheckBox { Tag: SettingRow row } checkBox) return;

            var optionIndex = checkBox.IsChecked == true ? 1 : 0;
            BiosSettingsService.SetOptionSelected(_lines, row.Source, optionIndex);
            row.ToggleStateLabel = row.Source.Options[optionIndex].Label;
        }

        private void ValueTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The value is written when the box loses focus rather than on each keystroke, with
            // surrounding spaces trimmed.
            if (_lines is null) return;
            if (sender is not TextBox { Tag: SettingRow row } textBox) return;

            BiosSettingsService.SetValue(_lines, row.Source, textBox.Text.Trim());
        }

        private static SettingRow ToRow(BiosSetting setting)
        {
            // Needs exactly two options with the off label first; a parameter listing "Enabled"
            // before "Disabled" fails this test and is shown as a dropdown.
            var isTwoStateSwitch = setting.Kind == BiosSettingKind.Options
                && setting.Options.Count == 2
                && IsOffLabel(setting.Options[0].Label)
                && IsOnLabel(setting.Options[1].Label);

            // Each row shows exactly one editor: a toggle, a dropdown, or a text box for value
            // parameters.
            var isOptionsKind = setting.Kind == BiosSettingKind.Options && !isTwoStateSwitch;

            // ToggleStateLabel stays empty when the setting reports no selected option, so the
            // index is never used while negative.
            return new SettingRow
            {
                Source = setting,
                Question = setting.Question,
                Category = ClassifyCategory(setting.Question),
                HelpText = string.IsNullOrWhiteSpace(setting.HelpText) ? null : setting.HelpText,
                HelpVisibility = string.IsNullOrWhiteSpace(setting.HelpText) ? Visibility.Collapsed : Visibility.Visible,
                OptionLabels = isOptionsKind ? setting.Options.Select(o => o.Label).ToList() : new(),
                SelectedIndex = setting.Kind == BiosSettingKind.Options ? setting.SelectedOptionIndex : -1,
                ToggleIsChecked = isTwoStateSwitch && setting.SelectedOptionIndex == 1,
                ToggleStateLabel = isTwoStateSwitch && setting.SelectedOptionIndex >= 0 ? setting.Options[setting.SelectedOptionIndex].Label : "",
                ValueText = setting.Kind == BiosSettingKind.Value ? setting.CurrentValue : "",
                IsToggleVisibility = isTwoStateSwitch ? Visibility.Visible : Visibility.Collapsed,
                IsOptionsKindVisibility = isOptionsKind ? Visibility.Visible : Visibility.Collapsed,
                IsValueKindVisibility = setting.Kind == BiosSettingKind.Value ? Visibility.Visible : Visibility.Collapsed
            };
        }

        /// <summary>
        /// Labels are compared trimmed and case-insensitively, so " disabled " counts as an off
        /// label.
        /// </summary>
        private static bool IsOffLabel(string label) => label.Trim().Equals("Disabled", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("Disable", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("Off", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("No", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("False", StringComparison.OrdinalIgnoreCase);
        private static bool IsOnLabel(string label) => label.Trim().Equals("Enabled", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("Enable", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("On", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) || label.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For example, "\n  Error: x\r\nmore" yields "Error: x"; the trim also removes the
        /// trailing carriage return.
        /// </summary>
        private static string FirstLine(string text) => string.IsNullOrWhiteSpace(text) ? "" : text.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "";

        /// <summary>
        /// One row in the parameter list - a thin presentation wrapper around the real BiosSetting.
        /// ToggleStateLabel is the only property that changes after construction (updated when the
        /// toggle is clicked) - everything else is fixed for the life of this row.
        /// </summary>
        private sealed class SettingRow : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            private string _toggleStateLabel = "";

            public required BiosSetting Source { get; init; }
            public required string Question { get; init; }
            public required string Category { get; init; }
            public string? HelpText { get; init; }
            public required Visibility HelpVisibility { get; init; }
            public required List<string> OptionLabels { get; init; }
            public required int SelectedIndex { get; init; }
            public required bool ToggleIsChecked { get; init; }
            public required string ValueText { get; init; }
            public required Visibility IsToggleVisibility { get; init; }
            public required Visibility IsOptionsKindVisibility { get; init; }
            public required Visibility IsValueKindVisibility { get; init; }

            public required string ToggleStateLabel
            {
                get => _toggleStateLabel;
                // Raising PropertyChanged lets the bound label refresh in place without rebuilding
                // the row or the list.
                set { _toggleStateLabel = value; PropertyChanged?.Invoke(this, new(nameof(ToggleStateLabel))); }
            }
        }

        // One sidebar entry per category that has parameters, plus the All Settings entry, created in
        // BuildCategoryList. Name is the key every entry shares with each SettingRow's Category, for
        // ApplySearch's filtering to match.
        private sealed class CategoryEntry : INotifyPropertyChanged
        {
            private bool _isSelected;
            public event PropertyChangedEventHandler? PropertyChanged;

            public required string Name { get; init; }
            public required int Count { get; init; }
            public bool IsSelected
            {
                get => _isSelected;
                // The notification lets the sidebar highlight move when CategoryButton_Click
                // changes which entry is selected.
                set { _isSelected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); }
            }
        }
    }
}
