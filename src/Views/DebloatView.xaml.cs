/*
 * Code-behind for a view with two sub-tabs: one scans disk cleanup categories through
 * DiskCleanupService and deletes the checked ones, the other lists autostart entries from
 * StartupAppsService with an on/off toggle for each. The tab radio buttons move a sliding
 * highlight pill and show one panel at a time. Each tab loads its data the first time it is shown,
 * and the cleanup scan also starts from the constructor. Every scan rebuilds the cleanup rows, and
 * the reclaimable total is recomputed from their IsSelected flags on each checkbox click. Cleaning
 * asks for confirmation, plays a staggered toss-into-trash animation on a canvas overlay, then
 * deletes, reports and rescans.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BradaRo.Controls;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class DebloatView : UserControl
{
    /// <summary>
    /// Maps a scan category Id to path markup that LoadCleanupAsync turns into the row icon with
    /// Geometry.Parse; any Id not listed here gets CleanupIconFallback instead.
    /// </summary>
    private static readonly Dictionary<string, string> CleanupIconData = new()
    {
        ["temp"] = "M13,2 L6,2 A2,2 0 0 0 4,4 L4,20 A2,2 0 0 0 6,22 L18,22 A2,2 0 0 0 20,20 L20,9 Z M13,2 L13,9 L20,9",
        ["recyclebin"] = "M4,7 L20,7 M10,11 L10,17 M14,11 L14,17 M5,7 L6,20 A2,2 0 0 0 8,22 L16,22 A2,2 0 0 0 18,20 L19,7 M9,7 L9,4 A1,1 0 0 1 10,3 L14,3 A1,1 0 0 1 15,4 L15,7",
        ["updatecache"] = "M12,3 L12,15 M7,10 L12,15 L17,10 M4,19 L20,19",
        ["errorreports"] = "M12,3 L22,20 L2,20 Z M12,9.5 L12,14.5 M12,17 L12,17.01",
        ["thumbnails"] = "M5,4 h14 a2,2 0 0 1 2,2 v12 a2,2 0 0 1 -2,2 h-14 a2,2 0 0 1 -2,-2 v-12 a2,2 0 0 1 2,-2 Z M8.5,10 a1.5,1.5 0 1 0 0,-3 a1.5,1.5 0 0 0 0,3 Z M21,15 L16,10 L5,20",
    };
    /// <summary>
    /// Used for unknown category Ids so every row still gets an icon that parses.
    /// </summary>
    private const string CleanupIconFallback = "M13,2 L6,2 A2,2 0 0 0 4,4 L4,20 A2,2 0 0 0 6,22 L18,22 A2,2 0 0 0 20,20 L20,9 Z M13,2 L13,9 L20,9";

    /// <summary>
    /// Display model for one scanned cleanup category, built fresh on each scan. IsSelected is the
    /// only settable member and raises no change notification, so the code reads it when needed
    /// instead of reacting to changes.
    /// </summary>
    private sealed class CleanupRow
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string Description { get; init; }
        public required string RiskLabel { get; init; }
        public required long SizeBytes { get; init; }
        public required string SizeText { get; init; }
        public bool IsSelected { get; set; }
        public required Geometry Icon { get; init; }
        public required double RowOpacity { get; init; }
        /// <summary>
        /// Width in pixels of the size bar, scaled against the largest category; see
        /// LoadCleanupAsync for the formula.
        /// </summary>
        public required double BarWidth { get; init; }
        public required Visibility BarVisibility { get; init; }
    }

    /// <summary>
    /// Display model wrapping one StartupAppEntry. Name, source and enabled state are read live
    /// from the entry, while the icon is resolved once when the row is built.
    /// </summary>
    private sealed class StartupRow
    {
        public required StartupAppEntry Entry { get; init; }
        public StartupRow() { }
        public string Name => Entry.Name;
        public string SourceLabel => Entry.SourceLabel;
        public bool IsEnabled => Entry.IsEnabled;
        public ImageSource? Icon { get; init; }
        /// <summary>
        /// The upper-cased first letter of the name, shown when there is no icon; a null or empty
        /// name gives "?".
        /// </summary>
        public string Initial => string.IsNullOrEmpty(Entry.Name) ? "?" : Entry.Name.Substring(0, 1).ToUpperInvariant();
        /// <summary>
        /// IconVisibility and InitialVisibility are always opposites, so exactly one of the icon or
        /// the letter is shown.
        /// </summary>
        public Visibility IconVisibility => Icon != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InitialVisibility => Icon != null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Set at the start of each load rather than at its end, so returning to a tab while its first
    /// load is still running does not start a second load. Rescans and post-clean reloads call the
    /// loaders directly and ignore these flags.
    /// </summary>
    private bool _cleanupLoaded;
    private bool _startupLoaded;

    public DebloatView()
    {
        // Must run before the scan starts, because the scan uses the named controls that this call
        // creates.
        InitializeComponent();
        // Start scanning immediately in the background.
        _ = LoadCleanupAsync();
    }

    private void SubTab_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a radio button with a string Tag. The Tag, "Debloat" or
        // "Startup", picks both the panel to show and the loader to run.
        if (sender is not RadioButton rb || rb.Tag is not string tag) return;

        MoveSegmentPill(rb, animate: true);

        CleanupPanel.Visibility = tag == "Debloat" ? Visibility.Visible : Visibility.Collapsed;
        StartupPanel.Visibility = tag == "Startup" ? Visibility.Visible : Visibility.Collapsed;

        // Data loads only on the first visit; later visits keep the list that is already loaded.
        switch (tag)
        {
            case "Debloat":
                if (!_cleanupLoaded) _ = LoadCleanupAsync();
                break;
            case "Startup":
                if (!_startupLoaded) _ = LoadStartupAsync();
                break;
        }
    }

    /// <summary>
    /// Initial placement of the sliding pill once the segmented strip has been
    /// laid out, so the pill starts already sized/positioned over the checked tab.
    /// </summary>
    private void SegmentStrip_Loaded(object sender, RoutedEventArgs e)
    {
        // Falls back to the Debloat segment unless Startup is checked.
        var active = SubTabStartup.IsChecked == true ? SubTabStartup : SubTabDebloat;
        MoveSegmentPill(active, animate: false);
    }

    /// <summary>
    /// Slides (eases, not a springy bounce) the selection pill so it lines up
    /// with the newly checked segment. Uses TranslateTransform.X and an explicit
    /// Width animation (not layout Left/margin) so the pill reads as sliding
    /// across the track.
    /// </summary>
    private void MoveSegmentPill(RadioButton target, bool animate)
    {
        // Before layout the segment has no width, so the pill is not moved; SegmentStrip_Loaded
        // places it once sizes are known.
        if (target.ActualWidth <= 0) return;

        double width = target.ActualWidth;
        // The segment's left edge within the strip, which becomes the pill's X translation.
        double left = target.TranslatePoint(new Point(0, 0), SegmentStrip).X;

        if (animate)
        {
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            // These animations set only a target value, so a slide interrupted by another click
            // carries on from wherever the pill currently is.
            SegmentPillOffset.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(left, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });

            SegmentPill.BeginAnimation(
                FrameworkElement.WidthProperty,
                new DoubleAnimation(width, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        }
        else
        {
            // Any running or held animation must be cleared first, or its value would keep
            // overriding the X and Width set just below.
            SegmentPillOffset.BeginAnimation(TranslateTransform.XProperty, null);
            SegmentPill.BeginAnimation(FrameworkElement.WidthProperty, null);
            SegmentPillOffset.X = left;
            SegmentPill.Width = width;
        }
    }

    private async Task LoadCleanupAsync()
    {
        _cleanupLoaded = true;
        CleanupTotalText.Text = "Scanning...";
        CleanSelectedButton.IsEnabled = false;

        var categories = await DiskCleanupService.ScanAsync();
        // The largest category size, or 0 when the scan returns nothing, serves as the full-length
        // mark for the bars.
        long maxBytes = categories.Count > 0 ? categories.Max(s => s.SizeBytes) : 0;

        // Categories with data start checked and at full opacity; empty ones start unchecked,
        // dimmed to 0.45, and hide their bar. Bars scale to 48 px for the largest category with a
        // 6 px minimum: if the largest is 1000 bytes, a 500-byte category gets 24 px and a 50-byte
        // one gets max(6, 2.4) = 6 px.
        CleanupList.ItemsSource = categories.Select(s => new CleanupRow
        {
            Id = s.Id,
            Name = s.Name,
            Description = s.Description,
            RiskLabel = s.RiskLabel,
            SizeBytes = s.SizeBytes,
            SizeText = s.SizeText,
            IsSelected = s.SizeBytes > 0,
            Icon = Geometry.Parse(CleanupIconData.GetValueOrDefault(s.Id, CleanupIconFallback)),
            RowOpacity = s.SizeBytes > 0 ? 1.0 : 0.45,
            BarWidth = maxBytes > 0 && s.SizeBytes > 0 ? Math.Max(6, 48.0 * s.SizeBytes / maxBytes) : 0,
            BarVisibility = s.SizeBytes > 0 ? Visibility.Visible : Visibility.Collapsed,
        }).ToList();

        // This also re-enables the clean button, which was disabled during the scan, if any row is
        // checked.
        UpdateCleanupTotal();
    }

    private void RescanCleanup_Click(object sender, RoutedEventArgs e) => _ = LoadCleanupAsync();

    private void CleanupCheckbox_Click(object sender, RoutedEventArgs e) => UpdateCleanupTotal();

    private void UpdateCleanupTotal()
    {
        // A null ItemsSource, as before the first scan finishes, counts as no rows, so the total
        // is zero and the button is disabled.
        var rows = (CleanupList.ItemsSource as IEnumerable<CleanupRow>)?.ToList() ?? new List<CleanupRow>();
        long total = rows.Where(r => r.IsSelected).Sum(r => r.SizeBytes);
        CleanupTotalText.Text = $"{DiskCleanupService.FormatSize(total)} reclaimable";
        CleanSelectedButton.IsEnabled = rows.Any(r => r.IsSelected);
    }

    private async void CleanSelected_Click(object sender, RoutedEventArgs e)
    {
        var rows = (CleanupList.ItemsSource as IEnumerable<CleanupRow>)?.ToList() ?? new List<CleanupRow>();
        var selectedRows = rows.Where(r => r.IsSelected).ToList();
        if (selectedRows.Count == 0) return;

        var parentWindow = Window.GetWindow(this);
        bool proceed = AppDialogWindow.Confirm(parentWindow, "Clean selected categories?",
            "This permanently deletes the files in the categories you've checked. This can't be undone.",
            "Clean", "Cancel");
        if (!proceed) return;

        // The button stays disabled through the animation and the deletion; the closing
        // LoadCleanupAsync re-enables it through UpdateCleanupTotal.
        CleanSelectedButton.IsEnabled = false;
        CleanSelectedButton.Content = "Cleaning...";

        // Play the tidy-and-toss animation before the real deletion runs,
        // so the UI immediately reads as "those files are going away".
        await AnimateRowsIntoTrashAsync(selectedRows);

        // Only the category Ids are passed; the service decides what each category deletes.
        var outcome = await DiskCleanupService.CleanAsync(selectedRows.Select(r => r.Id).ToList());

        // Builds one to three sentences: the freed size always, then locked files scheduled for
        // removal on restart and skipped files, each only when its count is above zero.
        var summary = new List<string> { $"Freed {outcome.FreedText}." };
        if (outcome.ScheduledOnRebootCount > 0)
            summary.Add($"{outcome.ScheduledOnRebootCount} file(s) were locked and will be removed automatically on your next restart.");
        if (outcome.FailedFileCount > 0)
            summary.Add($"{outcome.FailedFileCount} file(s) were skipped - that's normal and harmless.");

        AppDialogWindow.ShowInfo(parentWindow, "Cleanup complete", string.Join(" ", summary));

        CleanSelectedButton.Content = "Clean Selected";
        // The rescan brings sizes and the total up to date and replaces the rows whose cards were
        // faded and collapsed.
        await LoadCleanupAsync();
    }

    /// <summary>
    /// Animates each checked row fading out of the list and being "tossed" as a
    /// small ball into the trash can icon - the arc-then-fall feel.
    /// Resolves once every ball has landed so the caller can delete afterwards.
    /// </summary>
    private async Task AnimateRowsIntoTrashAsync(List<CleanupRow> selectedRows)
    {
        // Find the row card Border for each selected row.
        var rowBorders = new List<Border>();
        foreach (var row in selectedRows)
        {
            // Rows with no generated container, or whose presenter has no child, are skipped and
            // not animated. The first visual child is taken to be the row card Border.
            if (CleanupList.ItemContainerGenerator.ContainerFromItem(row) is not ContentPresenter presenter) continue;
            if (VisualTreeHelper.GetChildrenCount(presenter) == 0) continue;
            if (VisualTreeHelper.GetChild(presenter, 0) is Border border) rowBorders.Add(border);
        }
        // With nothing to animate, the method finishes at once and deletion starts right away.
        if (rowBorders.Count == 0) return;

        // The trash target is computed once, in overlay coordinates, and shared by every toss.
        var trashCenter = CenterRelativeTo(TrashIconBorder, FlyOverlay);
        var tossTasks = new List<Task>();

        for (int i = 0; i < rowBorders.Count; i++)
        {
            // Each row starts 90 ms after the previous one, so row 0 starts at 0 ms and row 3 at
            // 270 ms. Each ball lands 420 ms after its own start.
            tossTasks.Add(TossRowIntoTrash(rowBorders[i], trashCenter, staggerMs: i * 90));
        }

        await Task.WhenAll(tossTasks);
    }

    private Task TossRowIntoTrash(Border row, Point trashCenter, int staggerMs)
    {
        // Completed by the vertical flight's Completed handler, which ends last for this row
        // because the flight outlasts the 260 ms fade.
        var tcs = new TaskCompletionSource();
        var delay = TimeSpan.FromMilliseconds(staggerMs);
        var rowCenter = CenterRelativeTo(row, FlyOverlay);

        // 1) The row card fades away.
        var fadeRow = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(260)) { BeginTime = delay };
        // Collapsing the card after the fade removes it from layout instead of leaving an
        // invisible gap.
        fadeRow.Completed += (_, _) => row.Visibility = Visibility.Collapsed;
        row.BeginAnimation(OpacityProperty, fadeRow);

        // 2) A flying ball ("punched paper") spawns at the row and arcs into the bin.
        var ball = new Ellipse { Width = 16, Height = 16 };
        ball.Fill = (Brush)FindResource("Brush.Risk.Advanced");
        // The ball stays hidden until its delayed fade-in, so staggered balls do not sit visible
        // at their rows while they wait.
        ball.Opacity = 0;
        ball.RenderTransformOrigin = new Point(0.5, 0.5);
        var scale = new ScaleTransform(1, 1);
        var rotate = new RotateTransform(0);
        var translate = new TranslateTransform(0, 0);
        // Translate is added last, so the flight offset is applied after scaling and rotation and
        // is not itself shrunk or turned. The scale and spin pivot on the ball's center set by
        // RenderTransformOrigin.
        var tx = new TransformGroup();
        tx.Children.Add(scale);
        tx.Children.Add(rotate);
        tx.Children.Add(translate);
        ball.RenderTransform = tx;
        // Subtracting half of the 16 px size centers the ball on the row.
        Canvas.SetLeft(ball, rowCenter.X - 8);
        Canvas.SetTop(ball, rowCenter.Y - 8);
        FlyOverlay.Children.Add(ball);

        ball.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)) { BeginTime = delay });
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(420)) { BeginTime = delay });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(420)) { BeginTime = delay });
        rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 320, TimeSpan.FromMilliseconds(420)) { BeginTime = delay });

        // The translation starts at 0, so the flight is expressed as an offset from the ball's
        // starting point to the bin.
        double dx = trashCenter.X - rowCenter.X;
        double dy = trashCenter.Y - rowCenter.Y;
        // Horizontal travel gets an ease-in (starting slowly, speeding up toward the bin).
        var flyX = new DoubleAnimation(0, dx, TimeSpan.FromMilliseconds(420)) { BeginTime = delay, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        translate.BeginAnimation(TranslateTransform.XProperty, flyX);

        // Vertical travel gets a keyframed "bump": rise first (negative dy = up), then fall.
        var flyY = new DoubleAnimationUsingKeyFrames { BeginTime = delay };
        // Thirteen keyframes at p = 0, 1/12 … 1, one every 35 ms over 420 ms. Each y is the
        // straight-line offset dy*p raised by 60*sin(pi*p). With dy = 200, p = 0.5 gives 100 - 60
        // = 40, the top of the hop, and p = 1 gives about 200, landing on the bin.
        const int steps = 12;
        for (int i = 0; i <= steps; i++)
        {
            double p = (double)i / steps;
            double arc = -60 * Math.Sin(Math.PI * p); // negative = upward in WPF coords
            double y = dy * p + arc;
            flyY.KeyFrames.Add(new LinearDoubleKeyFrame(y, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420 * p))));
        }

        // The landing effects run once per ball, so several landings can overlap.
        flyY.Completed += (_, _) =>
        {
            FlyOverlay.Children.Remove(ball);
            PulseTrashCan();
            SpawnDustPoof(trashCenter);
            tcs.SetResult();
        };
        translate.BeginAnimation(TranslateTransform.YProperty, flyY);

        return tcs.Task;
    }

    /// <summary>
    /// A quick lid-flip + body-squash on the trash can as a ball lands in it.
    /// </summary>
    private void PulseTrashCan()
    {
        // The lid swings to -34 degrees in 90 ms and is back at 0 by 260 ms. No starting value is
        // given, so a landing during an earlier pulse continues from the current angle instead of
        // jumping.
        var lid = new DoubleAnimationUsingKeyFrames();
        lid.KeyFrames.Add(new EasingDoubleKeyFrame(-34, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
        lid.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        });
        TrashLidRotate.BeginAnimation(RotateTransform.AngleProperty, lid);

        // The body squashes to 80% height by 90 ms and returns to full height by 280 ms.
        var squash = new DoubleAnimationUsingKeyFrames();
        squash.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
        squash.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(280)))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
        TrashBodyScale.BeginAnimation(ScaleTransform.ScaleYProperty, squash);
    }

    /// <summary>
    /// Tiny dust particles that pop and fade out around the trash can on impact.
    /// </summary>
    private void SpawnDustPoof(Point center)
    {
        // Four dots fly out in random directions, 12 to 22 px away and shifted 8 px up, fading
        // from 0.85 to 0 over 360 ms.
        var rng = new Random();
        var dustBrush = (Brush)FindResource("Brush.Text.Tertiary");
        for (int i = 0; i < 4; i++)
        {
            var dot = new Ellipse { Width = 4, Height = 4, Fill = dustBrush };
            double angle = rng.NextDouble() * Math.PI * 2;
            double distance = 12 + rng.NextDouble() * 10;
            double endX = Math.Cos(angle) * distance;
            double endY = Math.Sin(angle) * distance - 8;

            // The left offset of 2 centers the 4 px dot horizontally; the top offset of 10 puts
            // its center 8 px above the can's center.
            Canvas.SetLeft(dot, center.X - 2);
            Canvas.SetTop(dot, center.Y - 10);
            FlyOverlay.Children.Add(dot);

            var translate = new TranslateTransform();
            dot.RenderTransform = translate;

            var travelX = new DoubleAnimation(0, endX, TimeSpan.FromMilliseconds(360)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var travelY = new DoubleAnimation(0, endY, TimeSpan.FromMilliseconds(360)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var fade = new DoubleAnimation(0.85, 0, TimeSpan.FromMilliseconds(360));
            // Each dot removes itself from the overlay when its fade ends.
            fade.Completed += (_, _) => FlyOverlay.Children.Remove(dot);

            translate.BeginAnimation(TranslateTransform.XProperty, travelX);
            translate.BeginAnimation(TranslateTransform.YProperty, travelY);
            dot.BeginAnimation(OpacityProperty, fade);
        }
    }

    /// <summary>Returns an element's center point in the coordinate space of <paramref name="ancestor"/>.</summary>
    private static Point CenterRelativeTo(FrameworkElement element, UIElement ancestor)
    {
        // Takes the element's top-left corner mapped into the ancestor's space and adds half its
        // actual size. TransformToVisual needs the two elements to share a visual tree.
        var origin = element.TransformToVisual(ancestor).Transform(new Point(0, 0));
        return new Point(origin.X + element.ActualWidth / 2, origin.Y + element.ActualHeight / 2);
    }

    /// <summary>
    /// Startup apps: lists every autostart entry from <see cref="StartupAppsService"/>
    /// with an on/off toggle for each.
    /// </summary>
    private async Task LoadStartupAsync()
    {
        _startupLoaded = true;
        StartupStatusText.Text = "Loading startup apps...";

        // Resolving icons touches every entry's target, so the full row list
        // (name, source and icon) is built off the UI thread and assigned once.
        var rows = await Task.Run(() => StartupAppsService.GetAll().Select(e => new StartupRow
        {
            Entry = e,
            Icon = StartupIconService.TryGetIcon(e),
        }).ToList());

        // The code after the await runs on the UI thread, so the list and the status text can be
        // set directly.
        StartupList.ItemsSource = rows;
        // The status text tells an empty result apart from a count of entries.
        StartupStatusText.Text = rows.Count == 0
            ? "Nothing found - no registry autostart entries or Startup folder shortcuts."
            : $"{rows.Count} app(s) launch when you sign in. Turn any of these off any time - re-enabling brings them right back.";
    }

    private void StartupToggle_Click(object sender, RoutedEventArgs e)
    {
        // The CheckBox carries its StartupAppEntry in Tag. By the time Click runs, the box has
        // already toggled, so IsChecked is the new state being asked for.
        if (sender is not CheckBox cb || cb.Tag is not StartupAppEntry entry) return;
        bool enabled = cb.IsChecked == true;

        try
        {
            // If the service throws, the box is flipped back to its state before the click, and
            // the error is shown with the app's name as the title.
            StartupAppsService.SetEnabled(entry, enabled);
        }
        catch (Exception ex)
        {
            cb.IsChecked = !enabled; // revert on failure
            AppDialogWindow.ShowError(Window.GetWindow(this), entry.Name, $"Could not change this: {ex.Message}");
        }
    }
}
