/*
 * Builds a scripted chat in WPF code-behind, appending assistant and user bubbles to ChatHost as
 * the user clicks through it. Once the view loads, hardware detection runs off the UI thread. The
 * setup path then collects game choices, asks AiRecommendationService for verdicts, and renders
 * one bubble per category whose toggles call the TweakService apply and revert methods. A separate
 * drill-down path goes from category to tweak to a detail card built from the static catalog.
 * Shared state is the selected game ids, the list of rendered toggles, and a sync flag that mutes
 * toggle handlers whenever code, not the user, changes a toggle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BradaRo.Controls;
using BradaRo.Data;
using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Views;

/// <summary>
/// AI Assistant - a conversational thread: a little sparkle icon beside assistant messages and
/// a softly rounded bubble for each turn. Two ways in:
/// 1. Setup scan - answer what you play, see which catalog tweaks the app recommends for that
///    hardware + your games, then jump to that category's tab.
/// 2. Ask anything - drill into a tweak by category to get its plain explanation.
///
/// Toggling a tweak here flips the real underlying toggle - nothing is simulated, and the
/// recommendation logic lives in <see cref="AiRecommendationService"/>.
/// </summary>
public partial class AiAssistantView : UserControl {
    /// <summary>Asks the host window to navigate - e.g. "Category:Graphics" to open that
    /// category's tab.</summary>
    public event System.Action<string>? NavigateRequested;

    /// <summary>Fires when the assistant wants the matching category tab to glow (null = clear).
    /// The host decides which tab to light up and when - this view simply reports what it
    /// wants highlighted.</summary>
    public event System.Action<TweakCategory?>? HighlightRequested;

    /// <summary>
    /// This view creates and owns its own TweakService instance. Every IsEnabled,
    /// ApplyWithConflicts and Revert call in this view goes through it, so toggle states shown here
    /// reflect whatever this instance reports.
    /// </summary>
    private readonly TweakService _tweakService = new();
    /// <summary>
    /// Filled and emptied by the game chips' Checked and Unchecked handlers. Being a set, a
    /// repeated Checked for the same game adds nothing. It is read once by RunAnalysisAsync and
    /// cleared on "Start over".
    /// </summary>
    private readonly HashSet<string> _selectedGameIds = new();
    /// <summary>
    /// Set on the first Loaded so the scan and intro run only once. It is never reset, so "Start
    /// over" restarts the conversation directly rather than through Loaded.
    /// </summary>
    private bool _conversationStarted;
    /// <summary>
    /// While true, ResultToggle_Changed returns at once. Every place that sets IsChecked from code
    /// raises it around the assignment, so the Checked/Unchecked events this raises do not apply or
    /// revert a tweak a second time.
    /// </summary>
    private bool _isSyncingToggles;

    // One entry per result-row toggle shown in the current conversation - used to restore each
    // toggle to the TweakService's state after an operation that can silently turn other tweaks
    // off (ApplyWithConflicts reports whatever conflicting tweaks it reverted).
    private readonly List<(CheckBox Toggle, Tweak Tweak)> _renderedToggles = new();

    /// <summary>
    /// Catalog lookup by id, handed to ApplyWithConflicts so it can resolve conflicting tweaks.
    /// ToDictionary throws if two catalog entries share an id, which would make constructing this
    /// view fail.
    /// </summary>
    private readonly Dictionary<string, Tweak> _tweaksById = TweakCatalog.All.ToDictionary(t => t.Id);

    /// <summary>
    /// Wires the one-time start on Loaded and the re-sync on becoming visible. The two are separate
    /// because Loaded alone does not cover a view that is hidden and shown again.
    /// </summary>
    public AiAssistantView() {
        InitializeComponent();
        // WPF can raise Loaded again when the control re-enters the visual tree, which is why the
        // handler checks _conversationStarted before doing anything.
        Loaded += AiAssistantView_Loaded;

        // The view can be kept alive and shown again later, so whenever it becomes visible the
        // result-row toggles are re-synced with the TweakService's current state.
        IsVisibleChanged += (_, e) => {
            // NewValue arrives boxed as object, so the pattern match both unboxes it and filters
            // to the becoming-visible transition. Going hidden triggers nothing.
            if (e.NewValue is bool visible && visible) SyncToggleStates();
        };
    }

    /// <summary>
    /// async void is required by the event signature; an exception thrown after an await here
    /// surfaces on the dispatcher rather than to any caller.
    /// </summary>
    private async void AiAssistantView_Loaded(object sender, RoutedEventArgs e) {
        // The flag is checked and set before the first await, so a second Loaded arriving while
        // detection is still running also returns here.
        if (_conversationStarted) return;
        _conversationStarted = true;
        // Detection runs on a thread-pool thread to keep the UI responsive. Awaiting it resumes on
        // the UI thread, and StartConversationAsync reads SystemInfo's CPU, GPU and RAM values
        // only after detection has finished.
        await Task.Run(SystemInfo.Detect);
        await StartConversationAsync();
    }

    /// <summary>Re-reads every result-row toggle's checked state from the TweakService - e.g.
    /// when this tab becomes visible again. The sync flag keeps the resulting Checked/Unchecked
    /// events from re-applying or reverting any tweak. Before any recommendations have been
    /// rendered this is a no-op.</summary>
    private void SyncToggleStates() {
        // With no recommendation rows rendered yet (before the scan finishes, or right after
        // "Start over"), there is nothing to sync, and the flag is left untouched.
        if (_renderedToggles.Count == 0) return;
        // Setting IsChecked raises Checked or Unchecked synchronously. ResultToggle_Changed tests
        // this flag before its first await, so every event raised inside this loop is ignored.
        _isSyncingToggles = true;
        foreach (var (toggle, tweak) in _renderedToggles)
            toggle.IsChecked = _tweakService.IsEnabled(tweak.Id);
        // Lowered only after the loop; an exception from IsEnabled inside the loop would leave it
        // set and silence all result toggles afterwards.
        _isSyncingToggles = false;
    }

    /// <summary>
    /// Renders the intro bubble in two stages: a placeholder line, then after a short pause the
    /// same TextBlock is rewritten and hardware chips, game chips and a "Next" button are appended.
    /// Nothing happens next until the button is clicked, which hands off to RunAnalysisAsync.
    /// </summary>
    private async Task StartConversationAsync() {
        var introContent = new StackPanel();
        var introText = new TextBlock {
            Text = "Scanning your setup...",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            FontStyle = FontStyles.Italic,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("Brush.Text.Secondary")
        };
        // The bubble is shown with only the placeholder; the chips added below land inside this
        // same StackPanel, so the bubble grows in place instead of a second bubble appearing.
        introContent.Children.Add(introText);
        AddAssistantBubble(introContent);

        // A pause of 650 ms gives the "Scanning" text time on screen; detection already finished
        // before this method was called.
        await Task.Delay(650);

        // The same TextBlock object is reused, so text, style and colour all switch inside the
        // existing bubble rather than in a new one.
        introText.Text = "Found your hardware. Tell me what you play, so I can skip anything that'd break anti-cheat:";
        introText.FontStyle = FontStyles.Normal;
        introText.Foreground = (Brush)Application.Current.FindResource("Brush.Text.Primary");

        var chipsPanel = new WrapPanel { Margin = new Thickness(0, 12, 0, 14) };
        chipsPanel.Children.Add(HardwareChip("CPU", SystemInfo.ShortenCpuName(SystemInfo.CpuName)));
        chipsPanel.Children.Add(HardwareChip("GPU", SystemInfo.ShortenGpuName(SystemInfo.GpuName)));
        // The "0" format rounds to a whole number, so 15.9 becomes "16 GB" and 7.4 becomes "7 GB".
        chipsPanel.Children.Add(HardwareChip("RAM", $"{SystemInfo.RamTotalGb:0} GB"));
        introContent.Children.Add(chipsPanel);

        var gameChipsPanel = new WrapPanel();
        var chips = new List<CheckBox>();
        // One chip per known game, in KnownGames order. Each lambda captures its own game because
        // a foreach variable is fresh on every iteration.
        foreach (var game in AiRecommendationService.KnownGames) {
            var chip = new CheckBox {
                Style = (Style)FindResource("GameChip"),
                Content = new TextBlock {
                    Text = game.DisplayName, FontSize = 14, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(210, 213, 220))
                },
                Tag = game.Id
            };
            // Selection state lives only in _selectedGameIds; the chips are not read again when
            // Next is pressed.
            chip.Checked += (_, _) => _selectedGameIds.Add(game.Id);
            chip.Unchecked += (_, _) => _selectedGameIds.Remove(game.Id);
            // Kept in a list so the Next handler can disable every chip at once after the answer
            // is sent.
            chips.Add(chip);
            gameChipsPanel.Children.Add(chip);
        }
        introContent.Children.Add(gameChipsPanel);

        var sendButton = new Button {
            Content = "Next →",
            Style = (Style)Application.Current.FindResource("Button.Accent"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Height = 38,
            Padding = new Thickness(20, 0, 20, 0),
            Margin = new Thickness(0, 14, 0, 0),
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Font.Display"),
            FontWeight = FontWeights.Bold,
            FontSize = 13.5
        };
        // Disabling the button and every chip freezes the selection. RunAnalysisAsync reads
        // _selectedGameIds only after its own delay, so a chip clicked in between would otherwise
        // change the result.
        sendButton.Click += (_, _) => {
            sendButton.IsEnabled = false;
            foreach (var chip in chips) chip.IsEnabled = false;

            // Names come from KnownGames order filtered by the set, not from the order of clicks.
            // Picking the third game and then the first shows them first, third. An empty
            // selection sends the fixed "don't play any" reply.
            string selectedNames = _selectedGameIds.Count == 0
                ? "I don't play any of these."
                : string.Join(", ", AiRecommendationService.KnownGames.Where(g => _selectedGameIds.Contains(g.Id)).Select(g => g.DisplayName));
            AddUserBubble(selectedNames);
            // The task is discarded so the click handler can return at once; the analysis then
            // runs on the UI thread in steps separated by its awaits.
            _ = RunAnalysisAsync();
        };
        introContent.Children.Add(sendButton);
    }

    /// <summary>
    /// Shows a "thinking" bubble, fetches the recommendations, rewrites that bubble into a summary
    /// with stat pills, then adds one bubble per category with short pauses, asking the host to
    /// highlight each category as it goes. It finishes with a closing bubble that holds "Start
    /// over".
    /// </summary>
    private async Task RunAnalysisAsync() {
        var summaryContent = new StackPanel();
        var thinking = new TextBlock {
            Text = "Analyzing your setup...",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            FontStyle = FontStyles.Italic,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("Brush.Text.Secondary")
        };
        summaryContent.Children.Add(thinking);
        AddAssistantBubble(summaryContent);

        // A fixed pause of 1.1 s before recommendations are computed; the lookup below runs
        // synchronously on the UI thread.
        await Task.Delay(1100);

        // The frozen game selection and this view's TweakService go in, so verdicts can depend
        // both on the games picked and on which tweaks are already enabled.
        var recs = AiRecommendationService.GetRecommendations(_selectedGameIds, _tweakService);
        // Only these three verdicts produce rows with toggles. For example, 3 Recommended, 1
        // ConsiderCaution, 2 AlreadyOn and 1 NotForYourHardware give 4 rows, the text "found 4",
        // and pills "2 already on" and "1 skipped".
        var actionable = recs.Where(r => r.Verdict is RecommendationVerdict.Recommended
            or RecommendationVerdict.ConsiderCaution
            or RecommendationVerdict.AdvancedCaution).ToList();
        // These three counts feed only the pills; the tweaks behind them get no row. A verdict
        // outside all six listed here is neither shown nor counted.
        int alreadyOn = recs.Count(r => r.Verdict == RecommendationVerdict.AlreadyOn);
        int notForYou = recs.Count(r => r.Verdict == RecommendationVerdict.NotForYourHardware);
        int antiCheat = recs.Count(r => r.Verdict == RecommendationVerdict.KeepDefaultAntiCheat);

        // The summary changes only on whether anything is actionable, so an empty result still
        // shows any non-zero pills below it.
        thinking.Text = actionable.Count > 0
            ? $"Done - found {actionable.Count} worth turning on for your setup:"
            : "Done - nothing new to suggest, you're already dialed in!";
        thinking.FontStyle = FontStyles.Normal;
        thinking.Foreground = (Brush)Application.Current.FindResource("Brush.Text.Primary");

        var statsRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        if (alreadyOn > 0) statsRow.Children.Add(StatPill("✓", $"{alreadyOn} already on", "Brush.Risk.Safe"));
        if (notForYou > 0) statsRow.Children.Add(StatPill("⊘", $"{notForYou} skipped - your hardware", "Brush.Text.Secondary"));
        if (antiCheat > 0) statsRow.Children.Add(StatPill("🛡", $"{antiCheat} kept on - anti-cheat", "Brush.Text.Secondary"));
        // The pill row is attached only when at least one count is non-zero, so no empty margin is
        // left under the summary.
        if (statsRow.Children.Count > 0) summaryContent.Children.Add(statsRow);

        // Categories appear in ascending enum order of TweakCategory. Within a category, rows keep
        // the order GetRecommendations returned them in.
        foreach (var group in actionable.GroupBy(r => r.Tweak.Category).OrderBy(g => g.Key)) {
            // Each category bubble waits 450 ms, so they arrive one at a time and each highlight
            // request lines up with its bubble.
            await Task.Delay(450);
            // The highlight is requested only while this view is visible; the host decides which
            // tab to light up.
            if (IsVisible) HighlightRequested?.Invoke(group.Key);
            AddAssistantBubble(BuildCategoryBubbleContent(group.Key, group.ToList()));
        }

        // Passing null asks the host to clear whatever category was last highlighted once all
        // category bubbles are in.
        if (IsVisible) HighlightRequested?.Invoke(null);
        // A 200 ms gap separates the last category bubble from the closing message.
        await Task.Delay(200);
        var closer = new StackPanel();
        closer.Children.Add(new TextBlock {
            Text = actionable.Count > 0
                ? "That's everything for now. Come back any time - after a hardware change or a new game - and I'll run through it again."
                : "Come back after a hardware change or once you pick up something new, happy to check again.",
            FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        var restartButton = new Button {
            Content = "Start over", Style = (Style)FindResource("GhostButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0)
        };
        // Clearing the set is needed because the new chips start unchecked, and stale ids would
        // otherwise leak into the next analysis. Clearing _renderedToggles drops toggles that are
        // no longer on screen so SyncToggleStates and the auto-revert loop skip them.
        restartButton.Click += (_, _) => {
            ChatHost.Children.Clear();
            _selectedGameIds.Clear();
            _renderedToggles.Clear();
            // The returned task is not awaited; the handler returns while the intro's delay runs,
            // and the next stage again waits for its own Next button.
            StartConversationAsync();
        };
        closer.Children.Add(restartButton);
        AddAssistantBubble(closer);
    }

    /// <summary>
    /// Builds one category bubble: a header with the display label and row count, one result row
    /// per recommendation, and a button asking the host to open that category's tab.
    /// </summary>
    private FrameworkElement BuildCategoryBubbleContent(TweakCategory category, List<TweakRecommendation> recs) {
        // Categories missing from CategoryDisplayNames fall back to the enum name, so the label is
        // never empty.
        string label = CategoryDisplayNames.TryGetValue(category, out var displayName)
            ? displayName : category.ToString();

        var panel = new StackPanel();

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        headerRow.Children.Add(new TextBlock {
            Text = label,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Font.Display"),
            FontWeight = FontWeights.Bold,
            FontSize = 15
        });
        // Singular only for exactly one row: 1 gives "1 tweak", 2 gives "2 tweaks".
        headerRow.Children.Add(new TextBlock {
            Text = recs.Count == 1 ? "1 tweak" : $"{recs.Count} tweaks",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("Brush.Text.Tertiary"),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        panel.Children.Add(headerRow);

        foreach (var rec in recs)
            panel.Children.Add(BuildResultRow(rec));

        var goButton = new Button {
            Content = "Open the " + label + " tab →",
            Style = (Style)FindResource("GhostButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Tag = category
        };
        // The navigation string uses the enum name, not the label. Input is labelled "Peripherals"
        // but sends "Category:Input". The category comes back from the button's Tag rather than a
        // captured variable.
        goButton.Click += (s, _) => NavigateRequested?.Invoke($"Category:{(TweakCategory)((Button)s).Tag}");
        panel.Children.Add(goButton);

        return panel;
    }

    /// <summary>
    /// Builds one recommendation row as a three-column grid: a coloured stripe for the verdict, the
    /// title with optional FPS and Advanced chips plus the reason, and a live toggle whose state
    /// comes from the TweakService.
    /// </summary>
    private Border BuildResultRow(TweakRecommendation rec) {
        var tweak = rec.Tweak;

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock {
            Text = tweak.Title, FontWeight = FontWeights.Bold, FontSize = 14
        });
        // The FPS chip appears only when the catalog gives an estimate. The "0.#" format keeps at
        // most one decimal, so 4.0 shows "~4% FPS" and 2.5 shows "~2.5% FPS".
        if (tweak.FpsImpactPercent is double fps) {
            var fpsChip = new Border {
                Background = (Brush)Application.Current.FindResource("Brush.Accent.Muted"),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(8, 0, 0, 0)
            };
            fpsChip.Child = new TextBlock {
                Text = $"~{fps:0.#}% FPS", FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = (Brush)Application.Current.FindResource("Brush.Accent.Base")
            };
            titleRow.Children.Add(fpsChip);
        }
        // This chip is driven by the verdict, not by tweak.Risk, so it marks rows the
        // recommendation service put in the AdvancedCaution group.
        if (rec.Verdict == RecommendationVerdict.AdvancedCaution) {
            var advChip = new Border {
                Background = (Brush)Application.Current.FindResource("Brush.Risk.AdvancedMuted"),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(8, 0, 0, 0)
            };
            advChip.Child = new TextBlock {
                Text = "⚠ Advanced", FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = (Brush)Application.Current.FindResource("Brush.Risk.Advanced")
            };
            titleRow.Children.Add(advChip);
        }

        var textPanel = new StackPanel();
        textPanel.Children.Add(titleRow);
        textPanel.Children.Add(new TextBlock {
            Text = rec.Reason, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("Brush.Text.Secondary"), Margin = new Thickness(0, 3, 0, 0)
        });

        // IsChecked is set in the initializer before the handlers are attached, so building the
        // row raises no Checked event and applies nothing.
        var toggle = new CheckBox {
            Style = (Style)Application.Current.FindResource("ToggleSwitch"),
            IsChecked = _tweakService.IsEnabled(tweak.Id),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Tag = tweak
        };
        toggle.Checked += ResultToggle_Changed;
        toggle.Unchecked += ResultToggle_Changed;
        // Registering every toggle lets SyncToggleStates and the auto-revert step find it later;
        // the list is emptied only on "Start over".
        _renderedToggles.Add((toggle, tweak));

        // ConsiderCaution and AdvancedCaution get their own stripe colours. Every other verdict
        // shown here, meaning Recommended, falls through to the safe colour.
        string stripeKey = rec.Verdict switch {
            RecommendationVerdict.ConsiderCaution => "Brush.Risk.Caution",
            RecommendationVerdict.AdvancedCaution => "Brush.Risk.Advanced",
            _ => "Brush.Risk.Safe"
        };
        var stripe = new Border {
            Width = 3, CornerRadius = new CornerRadius(2),
            Background = (Brush)Application.Current.FindResource(stripeKey),
            Margin = new Thickness(0, 1, 12, 1)
        };

        // The star middle column takes all spare width, which keeps the stripe at the left edge
        // and the toggle at the right edge however long the reason text is.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(stripe, 0);
        Grid.SetColumn(textPanel, 1);
        Grid.SetColumn(toggle, 2);

        grid.Children.Add(stripe);
        grid.Children.Add(textPanel);
        grid.Children.Add(toggle);

        var row = new Border {
            Background = (Brush)Application.Current.FindResource("Brush.Card.Background"),
            BorderBrush = (Brush)Application.Current.FindResource("Brush.Card.Border"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
            Padding = new Thickness(14, 11, 12, 11), Margin = new Thickness(0, 0, 0, 7)
        };
        row.Child = grid;
        // The finished row is cached as a bitmap rendered at twice its size, with ClearType kept
        // on for its text.
        row.CacheMode = new System.Windows.Media.BitmapCache { RenderAtScale = 2, SnapsToDevicePixels = true, EnableClearType = true };
        return row;
    }

    /// <summary>
    /// Applies or reverts the tweak behind a result toggle. Advanced tweaks that carry a warning
    /// need confirmation first. The work runs off the UI thread with the toggle disabled, and
    /// afterwards the toggle is rolled back on failure, or other rows' toggles are switched off for
    /// conflicts the apply reverted.
    /// </summary>
    private async void ResultToggle_Changed(object sender, RoutedEventArgs e) {
        // Checked here, before any await, so toggles changed by code under the flag never reach
        // the apply or revert path.
        if (_isSyncingToggles) return;
        var checkBox = (CheckBox)sender;
        var tweak = (Tweak)checkBox.Tag;
        // IsChecked has already changed by the time the event fires, so its new value says which
        // way the user switched it.
        bool turningOn = checkBox.IsChecked == true;

        // A confirmation dialog appears only when switching on a tweak that is both Advanced and
        // has a warning. Advanced tweaks without a warning, and every switch-off, go straight
        // through.
        if (turningOn && tweak.Risk == TweakRisk.Advanced && tweak.Warning is { } warning) {
            bool confirmed = AppDialogWindow.Confirm(Window.GetWindow(this), tweak.Title, $"{warning}\n\nApply this tweak?", "Yes", "No");
            if (!confirmed) {
                // Declining puts the toggle back to off under the sync flag; without the flag, the
                // Unchecked raised here would call Revert on a tweak that was never applied.
                _isSyncingToggles = true;
                checkBox.IsChecked = false;
                _isSyncingToggles = false;
                return;
            }
        }

        // Disabled while the work runs, so a second click cannot start an overlapping apply or
        // revert for the same tweak.
        checkBox.IsEnabled = false;

        // Defaults to an empty list so the conflict step below is skipped on the revert path.
        IReadOnlyList<Tweak> autoReverted = System.Array.Empty<Tweak>();
        TweakActionResult outcome;
        if (turningOn) {
            // The apply and its conflict handling run on a thread-pool thread. The result carries
            // both the outcome and the tweaks it switched off because they conflicted.
            var applyResult = await Task.Run(() => _tweakService.ApplyWithConflicts(tweak, _tweaksById));
            outcome = applyResult.Outcome;
            autoReverted = applyResult.AutoRevertedConflicts;
        } else {
            outcome = await Task.Run(() => _tweakService.Revert(tweak));
        }

        // Re-enabled before the success check, so the toggle is usable again whether or not the
        // operation worked.
        checkBox.IsEnabled = true;

        if (!outcome.Success) {
            // On failure the toggle goes back to the state it had before the click, under the
            // sync flag so the Checked/Unchecked it raises does not revert or re-apply the tweak.
            _isSyncingToggles = true;
            // Negating turningOn restores the pre-click state: a failed apply shows off again and
            // a failed revert shows on again.
            checkBox.IsChecked = !turningOn;
            _isSyncingToggles = false;
            // The error dialog comes after the toggle is restored, so the row already shows the
            // real state while the message is open.
            AppDialogWindow.ShowError(Window.GetWindow(this), tweak.Title, "Some parts of this tweak couldn't be applied:\n\n" + outcome.Error);
            return;
        }

        // Any of this conversation's other rows that got switched off by the apply above need
        // their own toggle corrected too - the sync flag keeps their handlers from reverting again.
        if (autoReverted.Count > 0) {
            // Only toggles rendered in this conversation are updated; a reverted conflict that has
            // no row here is not shown. Setting IsChecked to false on a row already off raises no
            // event.
            _isSyncingToggles = true;
            foreach (var (toggle, t) in _renderedToggles) {
                if (autoReverted.Contains(t))
                    toggle.IsChecked = false;
            }
            _isSyncingToggles = false;
        }
    }

    // --- Open-ended drill-down path --------------------------------------------------

    private void AskAboutTweakButton_Click(object sender, RoutedEventArgs e) {
        // Echoes the request as a user bubble, then appends a fresh category picker. Earlier
        // pickers stay in the chat and keep working, so the thread simply grows with each click.
        AddUserBubble("I want to ask about a tweak.");
        ShowCategoryPicker();
    }

    private void ShowCategoryPicker() {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock {
            Text = "What do you want to know about? Pick a category:", FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });

        var chips = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Enum.GetValues returns categories in ascending value order. A category with no catalog
        // tweak at all gets no chip.
        foreach (TweakCategory category in System.Enum.GetValues<TweakCategory>()) {
            if (!TweakCatalog.All.Any(t => t.Category == category)) continue;
            var button = new Button {
                Content = CategoryDisplayNames.TryGetValue(category, out var name) ? name : category.ToString(),
                Style = (Style)FindResource("ChipButton"),
                Tag = category
            };
            // The category is read back from the clicked button's Tag and drives the next bubble.
            button.Click += (s, _) => ShowTweaksInCategory((TweakCategory)((Button)s).Tag);
            chips.Children.Add(button);
        }
        panel.Children.Add(chips);

        AddAssistantBubble(panel);
    }

    /// <summary>
    /// Adds the chosen category as a user bubble, then an assistant bubble with one chip per tweak
    /// in that category and a button back to the category picker.
    /// </summary>
    private void ShowTweaksInCategory(TweakCategory category) {
        string categoryLabel = CategoryDisplayNames.TryGetValue(category, out var name) ? name : category.ToString();
        AddUserBubble(categoryLabel);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock {
            Text = "Which " + categoryLabel + " tweak?", FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });

        var chips = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Tweaks flagged HiddenFromTweaksList are left out, and the rest are ordered by title,
        // giving a stable alphabetical chip order.
        foreach (var tweak in TweakCatalog.All.Where(t => t.Category == category && !t.HiddenFromTweaksList)
                                               .OrderBy(t => t.Title)) {
            var button = new Button {
                Content = tweak.Title, Style = (Style)FindResource("ChipButton"), Tag = tweak
            };
            button.Click += (s, _) => ShowTweakDetail((Tweak)((Button)s).Tag);
            chips.Children.Add(button);
        }
        panel.Children.Add(chips);

        var backButton = new Button {
            Content = "← Different category", Style = (Style)FindResource("GhostButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0)
        };
        // Going back appends a new picker bubble rather than removing this one.
        backButton.Click += (_, _) => ShowCategoryPicker();
        panel.Children.Add(backButton);

        AddAssistantBubble(panel);
    }

    /// <summary>
    /// Shows a detail card for one tweak: the title, a plain explanation, a risk line, and
    /// optionally the FPS estimate, a restart note and a warning, ending with a button that appends
    /// another category picker. It only reads the catalog and the static text; it never changes
    /// tweak state.
    /// </summary>
    private void ShowTweakDetail(Tweak tweak) {
        AddUserBubble(tweak.Title);

        var detail = new StackPanel();
        detail.Children.Add(new TextBlock {
            Text = tweak.Title, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Font.Display"),
            FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(0, 0, 0, 6)
        });
        // A hand-written explanation replaces the catalog description when one exists for this id;
        // otherwise the catalog text is shown as is.
        string displayDescription = PlainExplanations.TryGetValue(tweak.Id, out var plain) ? plain : tweak.Description;
        detail.Children.Add(new TextBlock {
            Text = displayDescription, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        detail.Children.Add(RiskLine(tweak.Risk));
        if (tweak.FpsImpactPercent is double fps) {
            detail.Children.Add(new TextBlock {
                Text = $"Estimated impact: ~{fps:0.#}% FPS.", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.FindResource("Brush.Accent.Base"), Margin = new Thickness(0, 8, 0, 0)
            });
        }
        // The restart note depends only on the catalog flag, not on whether the tweak is currently
        // applied.
        if (tweak.RequiresRestart)
            detail.Children.Add(new TextBlock {
                Text = "Needs a restart to take effect - nothing will look different until you reboot.", FontSize = 12.5,
                FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.FindResource("Brush.Text.Secondary"), Margin = new Thickness(0, 8, 0, 0)
            });

        // The warning box uses the Advanced colours only for Advanced risk; Safe and Caution
        // tweaks that carry a warning both get the Caution colours.
        if (tweak.Warning is { } warning) {
            bool isAdvanced = tweak.Risk == TweakRisk.Advanced;
            var warningChip = new Border {
                Background = (Brush)Application.Current.FindResource(isAdvanced ? "Brush.Risk.AdvancedMuted" : "Brush.Risk.CautionMuted"),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0)
            };
            warningChip.Child = new TextBlock {
                Text = "⚠ " + warning, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.FindResource(isAdvanced ? "Brush.Risk.Advanced" : "Brush.Risk.Caution")
            };
            detail.Children.Add(warningChip);
        }

        var askMoreButton = new Button {
            Content = "Ask about another tweak", Style = (Style)FindResource("GhostButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0)
        };
        askMoreButton.Click += (_, _) => ShowCategoryPicker();
        detail.Children.Add(askMoreButton);

        AddAssistantBubble(detail);
    }

    /// <summary>Plain-language explanations for the drill-down path, keyed by canonical tweak id.
    /// Tweaks without an entry fall back to their catalog description.</summary>
    private static readonly Dictionary<string, string> PlainExplanations = new() {
        ["gamedvr"] = "Turns off Windows' built-in game recording and the Game Bar overlay " +
            "running quietly in the background while you play. If you don't use Game Bar to " +
            "record clips, this frees up the CPU/GPU it was using to watch your game.",
        ["hags"] = "Lets your graphics card manage its own instruction queue directly instead " +
            "of going through Windows for every command. On most modern GPUs this shaves off " +
            "a little latency - on some older ones it can occasionally do the opposite, so " +
            "it's worth comparing before/after.",
        ["hvci"] = "Turns off a security layer that double-checks code running in the Windows " +
            "kernel before letting it execute. That checking has a small performance cost - " +
            "disabling it removes the cost, but also the protection, which is why anti-cheats " +
            "like Vanguard or EAC refuse to launch without it.",
        ["dwm"] = "DWM is the part of Windows that draws your windows and desktop. This tells " +
            "it to skip some animations and buffering so whatever your GPU renders reaches your " +
            "screen a little faster and more consistently.",
        ["dma-remapping"] = "Windows normally makes sure your GPU can only see the exact memory " +
            "it's allowed to - a security check. Turning it off skips that check for a small " +
            "latency saving, but it's also a protection some anti-cheats require to be left on.",
        ["background-apps"] = "Stops a batch of Microsoft's own built-in apps (Mail, Maps, " +
            "People, and similar) from quietly running in the background even when you're " +
            "not using them.",
        ["background-priorities"] = "Tells Windows to treat a handful of background services as " +
            "lower priority than whatever game you're actively playing, so they're less likely " +
            "to cause a stutter by competing for CPU time.",
        ["game-mode"] = "Turns on Windows' own Game Mode: your foreground game gets first pick " +
            "of GPU/CPU resources, background updates pause, and system interrupts get dialed " +
            "down while you're playing.",
        ["notifications"] = "Turns off Windows toast popups (the little boxes that slide in " +
            "from the corner) so nothing interrupts your screen mid-game.",
        ["xbox-services"] = "Turns off the background services behind Xbox sign-in, cloud " +
            "saves, and controller support. Only worth it if you don't use any Xbox app " +
            "features on this PC.",
        ["uac"] = "Turns off the \"Do you want to allow this app to make changes?\" prompt " +
            "entirely - every program gets full admin rights without asking. Real tradeoff: " +
            "malware wouldn't need your permission either, so only do this if you're " +
            "confident about everything installed on this PC.",
        ["windows-update"] = "Stops Windows from checking for and installing updates on its own " +
            "- handy if updates keep starting mid-session, but you'll need to check for them " +
            "(including security patches) manually afterward.",
        ["ntfs"] = "A couple of small file-system settings that trim the bookkeeping Windows " +
            "does on every disk read and write.",
        ["foreground-boost"] = "Gives whichever app you're actively clicked into - your game, " +
            "most of the time - a noticeably bigger slice of CPU time than everything running " +
            "behind it.",
        ["isolate-system-services"] = "Windows normally groups several background services into " +
            "one shared process to save memory. This splits them into their own separate " +
            "processes instead - easier to see what's using resources, at the cost of a bit " +
            "more RAM overall.",
        ["latency-tolerance"] = "Tells Windows and your graphics driver to always prioritize " +
            "waking up quickly over saving power, so devices don't take an extra moment to " +
            "come back from an idle state.",
        ["fault-tolerant-heap"] = "Windows has a background feature that quietly patches around " +
            "memory bugs in crashing apps to keep them running. It costs a small constant " +
            "overhead; well-written games rarely trigger it anyway.",
        ["io-operations-monitoring"] = "Turns off some background counting Windows does of disk " +
            "read/write operations for diagnostics. Minor overhead removed, no functional " +
            "change.",

        ["bluetooth"] = "Turns off your Bluetooth radio and its background services entirely. " +
            "Only worth it if you don't use a Bluetooth mouse, headset, or controller on " +
            "this PC.",
        ["wifi"] = "Turns off your WiFi radio and its background services entirely. Only makes " +
            "sense if you're on wired Ethernet and never use WiFi here.",

        ["printing"] = "Turns off the Print Spooler and related printing services. Resources " +
            "with nothing to do if you never print from this PC.",

        ["memory"] = "Keeps core parts of Windows locked in physical RAM instead of letting them " +
            "page out to disk, and stops Windows from proactively pre-loading apps you're " +
            "not using - freeing more RAM for your game, at the cost of other apps taking " +
            "slightly longer to open cold.",
        ["kernel"] = "Adjusts some low-level Windows timer and scheduling settings that affect " +
            "how quickly your PC responds to time-sensitive work, aiming for less input lag " +
            "and steadier frame delivery.",
        ["mitigations"] = "Turns off several CPU-level exploit protections Windows normally " +
            "runs (DEP, CFG, and others) that constantly check code for suspicious behavior. " +
            "Removing that checking is one of the biggest real FPS gains available here, but " +
            "it's a real cut to how protected this PC is against a malicious exploit - and " +
            "some anti-cheats need it left on.",
        ["mpo-fso"] = "Lets Windows' desktop compositor manage full-screen games directly " +
            "instead of the game bypassing it, which can cut stutters caused by the GPU " +
            "waiting on window compositing.",

        ["bcdedit-core"] = "Changes a couple of Windows boot-time settings, including turning " +
            "off Hyper-V/virtualization features, freeing the small overhead they otherwise " +
            "reserve.",
        ["bcdedit-timer"] = "Tells Windows to use your CPU's own internal clock instead of a " +
            "separate hardware timer for tracking time, which tends to give smoother, more " +
            "consistent frame timing.",
        ["mmcss"] = "Tunes the Windows service that gives time-sensitive tasks (audio, and " +
            "with this on, games) a higher scheduling priority so they're less likely to " +
            "get interrupted by less important background work.",
        ["dpc-scheduling"] = "Spreads your GPU driver's interrupt-handling work across multiple " +
            "CPU cores instead of piling it all onto one, cutting down driver-related " +
            "latency spikes.",

        ["iommu"] = "Removes a memory-translation safety layer between your GPU and system RAM " +
            "for a small latency saving. That layer exists mainly for virtualization/security " +
            "setups most single-PC gaming rigs don't need.",
        ["transition-latency"] = "Speeds up how quickly your GPU ramps its clock speed up when " +
            "it suddenly needs more performance, cutting the brief delay when a game demands " +
            "a burst of power.",
        ["display-power-savings"] = "Stops your NVIDIA driver from dimming or powering down parts " +
            "of your display setup to save energy, so it stays fully ready instead of briefly " +
            "waking back up when it's been idle.",
        ["hdcp"] = "Turns off the copy-protection handshake your display connection does for " +
            "protected content. Heads up: this breaks Netflix and other DRM-protected " +
            "streaming apps on this PC, since they refuse to play without it.",
        ["node-latency"] = "Switches your GPU's 3D rendering pipeline into a low-latency mode, " +
            "shortening the gap between your game telling the GPU what to draw and the GPU " +
            "actually drawing it.",
        ["preemption"] = "Lets your GPU pause a lower-priority background task mid-way through " +
            "to handle your game's work immediately, instead of finishing the background " +
            "task first.",
        ["contiguous-memory"] = "Asks your GPU to keep its memory allocations in one continuous " +
            "block instead of scattered fragments, avoiding the extra lookup work needed to " +
            "piece fragmented memory back together while rendering.",
        ["hd-audio-d3cold"] = "Stops your audio device from dropping into its deepest power-saving " +
            "sleep state when idle, so it stays instantly responsive instead of needing a " +
            "moment to wake up.",
        ["aspm"] = "Stops the connection between your GPU and CPU from dropping into a low-power " +
            "state between bursts of activity - it stays fully ready instead of very briefly " +
            "powering back up each time.",
        ["p0-state"] = "Keeps your GPU pinned at its highest performance state instead of ramping " +
            "down to save power between bursts of work and back up again - trades a bit more " +
            "power draw and heat for steadier performance.",
        ["nvidia-disable-logging"] = "Turns off the NVIDIA driver's own internal diagnostic logging. " +
            "Background bookkeeping with no upside unless you're actively debugging a driver " +
            "issue.",
        ["nvidia-telemetry"] = "Stops the NVIDIA driver and NVIDIA App from sending usage data " +
            "back to NVIDIA. A privacy tweak, not a performance one.",
        ["tdr"] = "Windows watches for a GPU driver that stops responding and automatically " +
            "resets it instead of freezing your whole PC. This turns that safety net off " +
            "entirely - if your driver ever does hang, expect a full freeze needing a hard " +
            "reboot instead of a brief flicker and recovery.",
        ["msi-mode"] = "Gives your GPU, audio device, and network adapter their own dedicated " +
            "interrupt line instead of sharing one with other hardware. Mostly smooths out " +
            "frame-time consistency rather than raising FPS outright - and many modern drivers " +
            "already do this on their own, so the real-world difference is often small.",

        ["mouse-acceleration"] = "Turns off Windows' mouse acceleration curve, so a given " +
            "physical mouse movement always covers the exact same distance on screen - " +
            "useful for consistent aim.",
        ["ctfmon"] = "Turns off the background service watching for text-input-method events. " +
            "Small overhead removed if you don't use alternate input methods.",
        ["keyboard-repeat-rate"] = "Sets how fast a held-down key repeats to the maximum Windows " +
            "allows, so continuous key presses (like holding a movement key) register faster.",
        ["keyboard-repeat-delay"] = "Sets the pause before a held key starts repeating to the " +
            "minimum - keys start repeating almost the instant you hold them, without an " +
            "initial wait.",
        ["filter-keys"] = "Turns off a Windows accessibility feature that ignores brief or " +
            "repeated key presses (meant to help with tremors). With it off, every key press " +
            "registers immediately.",
        ["kernel-input-logging"] = "Turns off low-level Windows logging of your keyboard and mouse " +
            "input. Removes a bit of background overhead on every input event.",
        ["mouse-smoothing"] = "Turns off a filter that smooths mouse movement, so your cursor " +
            "follows your hand's raw input exactly. Heads up: this also disables touchpad " +
            "smoothing, so avoid it on a laptop that relies on its touchpad.",
        ["usb-power-savings"] = "Stops Windows from letting USB devices (your mouse and keyboard, " +
            "mainly) power down between inputs to save energy - removes the tiny wake-up delay " +
            "that can add.",

        ["bbr2-congestion-control"] = "Switches how Windows manages network congestion to favor " +
            "low latency over maximum throughput. Heads up: this has been known to cause " +
            "issues with some game launchers - keep an eye out if yours misbehaves after " +
            "enabling it.",
        ["nagle-algorithm"] = "By default, TCP bundles up small outgoing packets and waits for an " +
            "acknowledgment before sending the next batch - fine for bulk transfers, but it " +
            "can add 5-15ms of delay to small, frequent actions like a click or a movement " +
            "update. This sends every packet out immediately instead.",
        ["receive-side-scaling"] = "Spreads the work of processing incoming network packets across " +
            "multiple CPU cores instead of piling it onto one, which helps under heavy " +
            "network load.",
        ["network-throttling-index"] = "Windows normally caps how much network bandwidth a " +
            "foreground app (like a game) can use, reserving some for background tasks. This " +
            "removes that cap.",
        ["netbios"] = "Turns off an old Windows networking protocol used for name lookups on " +
            "local networks. Cuts a bit of background network chatter most modern setups " +
            "don't need.",

        ["ethernet-advanced"] = "Turns off your network adapter's own power-saving mode, " +
            "increases its buffer sizes, and enables hardware offloading - aimed at squeezing " +
            "more consistency and lower latency out of a wired connection.",
        ["adapter-priority"] = "If you have more than one network adapter, this tells Windows " +
            "to always prefer your main one for routing traffic instead of occasionally " +
            "splitting decisions between them.",
        ["network-tracking"] = "Turns off the Windows service that tracks how much bandwidth " +
            "you're using. Purely diagnostic, no effect on your actual connection speed.",

        ["gpu-energy-driver"] = "Turns off the background service tracking your GPU's power " +
            "consumption. Small monitoring overhead removed, no change to how your GPU " +
            "actually runs.",
        ["autologgers"] = "Turns off several background diagnostic loggers built into Windows " +
            "that continuously record system events for troubleshooting. Frees up disk I/O " +
            "and CPU that was going to logs you'll probably never read.",

        ["core-telemetry"] = "Turns off a wide sweep of data Windows normally sends to Microsoft. " +
            "Heads up: this bundle also switches off File History backups and Windows Hello " +
            "fingerprint/face sign-in as a side effect - turn those back on individually " +
            "afterward if you rely on either.",

        ["error-reporting"] = "Stops Windows from sending crash reports to Microsoft when " +
            "something crashes. A privacy preference, no effect on normal-use performance.",

        ["energy-logging"] = "Turns off Windows' background tracking of your PC's power " +
            "consumption over time. Purely diagnostic data, no effect on how your PC runs.",

        ["menu-show-delay"] = "Sets the delay before context menus and submenus pop open to zero, " +
            "so menus feel instant instead of pausing briefly first.",
        ["show-file-extensions"] = "Makes File Explorer show file extensions (.exe, .txt, and so " +
            "on) next to file names instead of hiding them. A visibility preference, no " +
            "performance effect.",
        ["transparency-effects"] = "Turns off the glass/blur transparency effects in Windows' UI. " +
            "Very slightly reduces GPU load and gives menus and title bars a flatter look.",
        ["classic-context-menu"] = "Brings back the Windows 10-style right-click menu instead of " +
            "Windows 11's newer, more compact one. A preference change, no performance " +
            "effect.",
        ["dark-mode"] = "Switches Windows and apps to dark theme. Purely visual, no performance " +
            "effect.",

        ["explorer-gallery-home"] = "Removes the Gallery and Home tabs from the File Explorer " +
            "sidebar, leaving just your folders and drives. A UI cleanup, no performance " +
            "effect.",
        ["show-hidden-files"] = "Makes File Explorer show hidden files and folders instead of " +
            "keeping them tucked away. A visibility preference.",
        ["compact-view"] = "Tightens up the spacing in File Explorer so more files fit on screen " +
            "at once, with smaller icons and less padding. A layout preference, no performance " +
            "effect."
    };

    /// <summary>
    /// Maps a risk tier to a muted background, a foreground colour and a fixed sentence. The
    /// default arm catches Advanced and every other value, so an unexpected tier is shown with the
    /// Advanced wording.
    /// </summary>
    private static Border RiskLine(TweakRisk risk) {
        var (backgroundKey, foregroundKey, text) = risk switch {
            TweakRisk.Safe => ("Brush.Risk.SafeMuted", "Brush.Risk.Safe", "Safe tier - reversible, no real downside. Fine to leave on for anyone."),
            TweakRisk.Caution => ("Brush.Risk.CautionMuted", "Brush.Risk.Caution", "Caution tier - reversible, but it changes real Windows behavior, not just something cosmetic."),
            _ => ("Brush.Risk.AdvancedMuted", "Brush.Risk.Advanced", "Advanced tier - reduces an OS security or stability protection. Read the warning below.")
        };
        // Left alignment keeps the chip only as wide as its text instead of stretching across the
        // detail bubble.
        var chip = new Border {
            Background = (Brush)Application.Current.FindResource(backgroundKey),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        chip.Child = new TextBlock {
            Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource(foregroundKey)
        };
        return chip;
    }

    /// <summary>Glyph + text paired in one pill.</summary>
    private static Border StatPill(string glyph, string text, string foregroundKey) {
        // The glyph is drawn in the default foreground and only the text takes the passed brush
        // key, so "✓ 2 already on" shows the tick uncoloured and the words in the Safe colour.
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new TextBlock {
            Text = glyph, FontSize = 12.5, Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        inner.Children.Add(new TextBlock {
            Text = text, FontSize = 12.5, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource(foregroundKey),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        // Large corner radius turns the border into a pill shape, and the right margin spaces
        // pills apart inside the WrapPanel.
        var pill = new Border {
            Background = (Brush)Application.Current.FindResource("Brush.Bg.Base"),
            BorderBrush = (Brush)Application.Current.FindResource("Brush.Border.Default"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0)
        };
        pill.Child = inner;
        // Cached the same way as the result rows, as a bitmap rendered at twice its size with
        // ClearType.
        pill.CacheMode = new System.Windows.Media.BitmapCache { RenderAtScale = 2, SnapsToDevicePixels = true, EnableClearType = true };
        return pill;
    }

    // Thin monoline glyphs instead of emoji (consistent across fonts, stroked with Brush.Accent.Base).
    private static readonly Dictionary<string, string> HardwareIconPaths = new() {
        ["CPU"] = "M5 6a1 1 0 0 1 1 -1h12a1 1 0 0 1 1 1v12a1 1 0 0 1 -1 1h-12a1 1 0 0 1 -1 -1l0 -12 M9 9h6v6h-6l0 -6 M3 10h2 M3 14h2 M10 3v2 M14 3v2 M21 10h-2 M21 14h-2 M14 21v-2 M10 21v-2",
        ["GPU"] = "M5 6a1 1 0 0 1 1 -1h12a1 1 0 0 1 1 1v12a1 1 0 0 1 -1 1h-12a1 1 0 0 1 -1 -1l0 -12 M8 10v-2h2m6 6v2h-2m-4 0h-2v-2m8 -4v-2h-2 M3 10h2 M3 14h2 M10 3v2 M14 3v2 M21 10h-2 M21 14h-2 M14 21v-2 M10 21v-2",
        ["RAM"] = "M5 12a2 2 0 0 1 2 -2h10a2 2 0 0 1 2 2v3a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2z M8 10v-3 M12 10v-3 M16 10v-3",
        ["Disk"] = "M7 21h10a2 2 0 0 0 2 -2v-14a2 2 0 0 0 -2 -2h-6.172a2 2 0 0 0 -1.414 .586l-3.828 3.828a2 2 0 0 0 -.586 1.414v10.172a2 2 0 0 0 2 2 M13 6v2 M16 6v2 M10 7v1"
    };

    /// <summary>
    /// Builds one hardware chip: an icon tile looked up by label, the label upper-cased as a
    /// caption, and the value beneath it, capped at 180 wide so long GPU names wrap instead of
    /// widening the bubble.
    /// </summary>
    private static Border HardwareChip(string label, string value) {
        var textStack = new StackPanel();
        textStack.Children.Add(new TextBlock {
            Text = label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("Brush.Text.Tertiary")
        });
        textStack.Children.Add(new TextBlock {
            Text = value, FontSize = 14.5, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 180
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The 38 x 38 tile frames the 22 x 22 icon produced by HardwareIcon.
        row.Children.Add(new Border {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(9),
            Background = (Brush)Application.Current.FindResource("Brush.Accent.Muted"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = HardwareIcon(label)
        });
        row.Children.Add(textStack);

        var chip = new Border {
            Background = (Brush)Application.Current.FindResource("Brush.Bg.Base"),
            BorderBrush = (Brush)Application.Current.FindResource("Brush.Border.Default"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 8, 14, 8), Margin = new Thickness(0, 0, 8, 8)
        };
        chip.Child = row;
        // Cached as a bitmap rendered at twice its size, with ClearType, like the other chips in
        // this file.
        chip.CacheMode = new System.Windows.Media.BitmapCache { RenderAtScale = 2, SnapsToDevicePixels = true, EnableClearType = true };
        return chip;
    }

    /// <summary>
    /// Builds a stroked icon from HardwareIconPaths. A label with no entry gets the Disk path, so
    /// "SSD" would show the Disk icon.
    /// </summary>
    private static Viewbox HardwareIcon(string label) {
        string data = HardwareIconPaths.TryGetValue(label, out var d) ? d : HardwareIconPaths["Disk"];
        // The canvas is the 24 x 24 space the path data is drawn in, and the Viewbox scales that
        // whole space down to 22 x 22.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new System.Windows.Shapes.Path {
            Data = System.Windows.Media.Geometry.Parse(data),
            Stroke = (Brush)Application.Current.FindResource("Brush.Accent.Base"),
            StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        return new Viewbox { Width = 22, Height = 22, Child = canvas };
    }

    /// <summary>
    /// Every assistant turn goes through here, so each one gets the sparkle avatar and the
    /// auto-scroll.
    /// </summary>
    private void AddAssistantBubble(FrameworkElement content) {
        AddBubble(content, isUser: false);
    }

    /// <summary>
    /// User turns are plain text; the OnAccent brush is used because the bubble behind it is filled
    /// with the accent colour.
    /// </summary>
    private void AddUserBubble(string text) {
        AddBubble(new TextBlock {
            Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("Brush.Text.OnAccent")
        }, isUser: true);
    }

    /// <summary>
    /// Wraps content in a rounded bubble, adds it to the end of ChatHost (inside a row with the
    /// avatar for assistant turns), then schedules a scroll to the bottom. User bubbles have no
    /// border and align right.
    /// </summary>
    private void AddBubble(FrameworkElement content, bool isUser) {
        var bubble = new Border {
            Background = isUser
                ? (Brush)Application.Current.FindResource("Brush.Accent.Base")
                : (Brush)Application.Current.FindResource("Brush.Bg.Elevated"),
            BorderBrush = (Brush)Application.Current.FindResource("Brush.Border.Default"),
            BorderThickness = new Thickness(isUser ? 0 : 1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 13, 16, 13),
            MaxWidth = 590,
            HorizontalAlignment = isUser ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Child = content
        };

        // Assistant turns get a sparkle avatar beside a bordered bubble; user turns are a flat,
        // right-aligned accent plate.
        if (!isUser) {
            var avatar = new Border {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(9),
                Background = (Brush)Application.Current.FindResource("Brush.Accent.Muted"),
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = BuildAiSparkleIcon(18)
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            row.Children.Add(avatar);
            row.Children.Add(bubble);
            ChatHost.Children.Add(row);
        } else {
            // User bubbles go straight into ChatHost, so the 12 bottom margin that the assistant
            // row carries is set on the bubble itself.
            bubble.Margin = new Thickness(0, 0, 0, 12);
            ChatHost.Children.Add(bubble);
        }

        // Queued at Background priority, which runs after layout, so the scroll viewer's extent
        // already includes the new bubble when scrolling to the bottom.
        Dispatcher.BeginInvoke(() => SmoothScrollBehavior.ScrollToBottom(ChatScroll, 320), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Four-point sparkle mark tinted with Brush.Text.AiGradient, shown beside every
    /// assistant turn.</summary>
    private static Viewbox BuildAiSparkleIcon(double size) {
        // Three paths share one 30 x 30 canvas and one brush: the first is stroked as an outline
        // and the other two are filled. The Viewbox scales the whole canvas to the requested size,
        // 18 for the chat avatar.
        var canvas = new Canvas { Width = 30, Height = 30 };
        var brush = (Brush)Application.Current.FindResource("Brush.Text.AiGradient");
        canvas.Children.Add(new System.Windows.Shapes.Path {
            Data = System.Windows.Media.Geometry.Parse("M12,9 Q14.8,15.2 21,18 Q14.8,20.8 12,27 Q9.2,20.8 3,18 Q9.2,15.2 12,9 Z"),
            Stroke = brush, StrokeThickness = 1.9, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        canvas.Children.Add(new System.Windows.Shapes.Path {
            Data = System.Windows.Media.Geometry.Parse("M23,5 Q24.3,7.7 27,9 Q24.3,10.3 23,13 Q21.7,10.3 19,9 Q21.7,7.7 23,5 Z"),
            Fill = brush
        });
        canvas.Children.Add(new System.Windows.Shapes.Path {
            Data = System.Windows.Media.Geometry.Parse("M26,17.5 Q26.8,19.2 28.5,20 Q26.8,20.8 26,22.5 Q25.2,20.8 23.5,20 Q25.2,19.2 26,17.5 Z"),
            Fill = brush
        });
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    /// <summary>
    /// Labels for category headers, picker chips and tab buttons. Input is shown as "Peripherals",
    /// and any category missing here is shown by its enum name through the TryGetValue fallbacks.
    /// </summary>
    private static readonly Dictionary<TweakCategory, string> CategoryDisplayNames = new() {
        [TweakCategory.System] = "System",
        [TweakCategory.Graphics] = "Graphics",
        [TweakCategory.Network] = "Network",
        [TweakCategory.Privacy] = "Privacy",
        [TweakCategory.Input] = "Peripherals",
        [TweakCategory.Miscellaneous] = "Miscellaneous"
    };
}
