/*
 * Lists Windows System Restore points as cards and lets the user create a new one, restore to one,
 * or delete one. RefreshList is the single path that loads points through BackupService on a
 * worker thread and then switches between an error state, an empty state and the filled list with
 * its status strip; it runs on Loaded and after a successful create or delete. Each row carries
 * the restore point's sequence number, which Restore_Click and Delete_Click read back from the
 * clicked control's Tag. One BackupService instance serves the list, the create dialog and the
 * restore and delete actions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BradaRo.Controls;
using BradaRo.Services;

namespace BradaRo.Views
{
    public partial class BackupsView : UserControl
    {
        private readonly BackupService _backupService = new();

        public BackupsView()
        {
            InitializeComponent();
            // Loading happens on Loaded rather than in the constructor, and Loaded can fire again
            // when the view is re-added to the visual tree, which reloads the list.
            Loaded += async (_, _) => await RefreshList();
        }

        private async Task RefreshList()
        {
            // The await resumes on the UI thread, which the control updates below need.
            var (ok, points, error) = await Task.Run(() => _backupService.ListRestorePoints());

            // The error panel reuses the empty-state title and subtitle; a null error falls back
            // to a generic message.
            if (!ok)
            {
                EmptyStateTitle.Text = "Couldn't load backups";
                EmptyStateSubtitle.Text = error ?? "Something went wrong reading Windows' restore point list.";
                EmptyState.Visibility = Visibility.Visible;
                StatusStrip.Visibility = Visibility.Collapsed;
                ListScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            // An empty list uses the same panel and hides the list and strip in the same way, with
            // different wording.
            if (points.Count == 0)
            {
                EmptyStateTitle.Text = "No backups yet";
                EmptyStateSubtitle.Text = "Create one before trying risky tweaks, so you always have a way back.";
                EmptyState.Visibility = Visibility.Visible;
                StatusStrip.Visibility = Visibility.Collapsed;
                ListScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            // points is non-empty here, so Max has a value; if every point's time is MinValue,
            // newest is MinValue too, which both the row mapping and UpdateStatusStrip treat as an
            // unknown time.
            DateTime newest = points.Max(p => p.CreationTime);
            // Brushes are looked up once per refresh rather than per row; FindResource throws if a
            // key is missing.
            Brush accentBase = (Brush)Application.Current.FindResource("Brush.Accent.Base");
            Brush accentMuted = (Brush)Application.Current.FindResource("Brush.Accent.Muted");
            Brush safeBrush = (Brush)Application.Current.FindResource("Brush.Risk.Safe");
            Brush safeMuted = (Brush)Application.Current.FindResource("Brush.Risk.SafeMuted");

            var rows = points.Select(p =>
            {
                // A MinValue time is never marked latest; several points sharing the newest time
                // all get the badge and the safe colours.
                bool isLatest = p.CreationTime != DateTime.MinValue && p.CreationTime == newest;
                // A point made 3 hours ago gets a label starting "3 h ago  ·  " followed by its
                // local date and time; an unknown time gives an empty label.
                return new BackupRow
                {
                    SequenceNumber = p.SequenceNumber,
                    Description = p.Description,
                    CreatedLabel = p.CreationTime == DateTime.MinValue
                        ? ""
                        : $"{RelativeAge(p.CreationTime.ToLocalTime())}  ·  {p.CreationTime.ToLocalTime():MMM d, yyyy 'at' h:mm tt}",
                    LatestBadgeVisibility = isLatest ? Visibility.Visible : Visibility.Collapsed,
                    ChipBackground = isLatest ? safeMuted : accentMuted,
                    ChipStroke = isLatest ? safeBrush : accentBase,
                };
            }).ToList();
            // Assigning ItemsSource replaces the whole list, so rows from an earlier refresh are
            // dropped.
            BackupsList.ItemsSource = rows;

            UpdateStatusStrip(points.Count, newest);

            EmptyState.Visibility = Visibility.Collapsed;
            StatusStrip.Visibility = Visibility.Visible;
            ListScrollViewer.Visibility = Visibility.Visible;

            // Runs after the list is made visible, since the animation works on the generated row
            // containers.
            AnimateRowsIn();
        }

        /// <summary>
        /// Worked example: a newest backup 3 days old gives daysSince 3, so the strip reads
        /// Protected in the safe colours, while 8 days gives the caution wording and colours.
        /// </summary>
        private void UpdateStatusStrip(int count, DateTime newestUtcOrLocal)
        {
            BackupCountText.Text = count.ToString();

            // No point had a readable time; the count is still shown, and the chip and icon keep
            // whatever colours they had before.
            if (newestUtcOrLocal == DateTime.MinValue)
            {
                StatusTitleText.Text = "Backups found";
                StatusSubText.Text = "Couldn't read when the latest one was made.";
                return;
            }

            DateTime localNewest = newestUtcOrLocal.ToLocalTime();
            double daysSince = (DateTime.Now - localNewest).TotalDays;

            Brush caution = (Brush)Application.Current.FindResource("Brush.Risk.Caution");
            Brush cautionMuted = (Brush)Application.Current.FindResource("Brush.Risk.CautionMuted");
            Brush safe = (Brush)Application.Current.FindResource("Brush.Risk.Safe");
            Brush safeMuted = (Brush)Application.Current.FindResource("Brush.Risk.SafeMuted");

            // The boundary is inclusive: exactly 7.0 days still counts as Protected.
            if (daysSince <= 7)
            {
                StatusTitleText.Text = "Protected";
                StatusSubText.Text = $"Latest backup {RelativeAge(localNewest)} - you have a way back.";
                StatusShieldChip.Background = safeMuted;
                StatusShieldIcon.Stroke = safe;
            }
            else
            {
                StatusTitleText.Text = "Backup getting old";
                StatusSubText.Text = $"Latest backup {RelativeAge(localNewest)} - consider creating a fresh one.";
                StatusShieldChip.Background = cautionMuted;
                StatusShieldIcon.Stroke = caution;
            }
        }

        /// <summary>
        /// Checks run in order and truncate: 90 s gives "1 min ago", 25 h gives "yesterday", 50 h
        /// gives "2 days ago"; a time in the future gives a negative age and returns "just now".
        /// </summary>
        private static string RelativeAge(DateTime local)
        {
            TimeSpan age = DateTime.Now - local;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} min ago";
            if (age.TotalHours < 24) return $"{(int)age.TotalHours} h ago";
            if (age.TotalDays < 2) return "yesterday";
            return $"{(int)age.TotalDays} days ago";
        }

        // Staggered fade + slide-up whenever the list is filled, so rows feel like they
        // "arrive" rather than pop in all at once. Cheap - short, GPU-friendly:
        // only Opacity and RenderTransform are animated, no layout work.
        private void AnimateRowsIn()
        {
            // UpdateLayout forces item containers to be generated now; right after ItemsSource
            // changes ContainerFromItem can return null, and rows without a container are skipped
            // and appear without animation.
            BackupsList.UpdateLayout();
            int delayMs = 0;
            foreach (object item in BackupsList.Items)
            {
                if (BackupsList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                {
                    // Opacity is set to 0 first so the row stays hidden until its delayed
                    // animation begins, instead of showing at full opacity during the delay.
                    container.Opacity = 0;
                    var translate = new TranslateTransform(0, 12);
                    container.RenderTransform = translate;

                    // Both animations start at the same delay, and the fade ends 40 ms before the
                    // slide; the third row, for example, starts at 110 ms and finishes sliding at
                    // 410 ms.
                    var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                    {
                        BeginTime = TimeSpan.FromMilliseconds(delayMs),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    };
                    var slide = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(300))
                    {
                        BeginTime = TimeSpan.FromMilliseconds(delayMs),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    };

                    // The animations hold their end values once finished, overriding the base
                    // Opacity of 0 set above.
                    container.BeginAnimation(UIElement.OpacityProperty, fade);
                    translate.BeginAnimation(TranslateTransform.YProperty, slide);
                    // Each row starts 55 ms after the previous one; the delay only advances for rows
                    // that have a container.
                    delayMs += 55;
                }
            }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes; a true result reloads the list, while false
        /// or null shows the dialog's ErrorMessage only if it set one.
        /// </summary>
        private async void CreateBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateBackupDialogWindow(_backupService)
            {
                Owner = Window.GetWindow(this),
            };

            if (dialog.ShowDialog() == true)
                await RefreshList();
            else if (!string.IsNullOrEmpty(dialog.ErrorMessage))
                AppDialogWindow.ShowError(Window.GetWindow(this), "Backup failed", dialog.ErrorMessage!);
        }

        /// <summary>
        /// Unlike delete, RestoreToPoint is called on the UI thread, and on success nothing more
        /// happens here.
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: BackupRow row })
                return;

            // The restore call is made only after the user confirms.
            if (!AppDialogWindow.Confirm(Window.GetWindow(this),
                $"Restore \"{row.Description}\"?",
                "This restarts Windows and rolls the whole system back to this point - not just BradaRo' own changes. Anything installed or changed after this backup was made will be undone. Save any open work before continuing.",
                "Restore & restart",
                "Cancel"))
                return;

            var result = _backupService.RestoreToPoint(row.SequenceNumber);
            if (!result.Success)
                AppDialogWindow.ShowError(Window.GetWindow(this), "Restore failed", result.Error ?? "Windows couldn't start the restore. Try running System Restore directly from Control Panel.");
        }

        /// <summary>
        /// Triggered from a MenuItem rather than a Button, so the Tag pattern matches on MenuItem.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: BackupRow row })
                return;

            if (!AppDialogWindow.Confirm(Window.GetWindow(this),
                $"Delete \"{row.Description}\"?",
                "Windows' System Restore is chain-based, so this also deletes every restore point made AFTER this one (earlier ones are untouched). This can't be undone.",
                "Delete",
                "Cancel"))
                return;

            // Deletion runs on a worker thread; the list is reloaded only on success and is left
            // unchanged on failure.
            var result = await Task.Run(() => _backupService.DeleteRestorePoint(row.SequenceNumber));
            if (!result.Success)
            {
                AppDialogWindow.ShowError(Window.GetWindow(this), "Delete failed", result.Error ?? "Windows couldn't delete that restore point.");
                return;
            }

            await RefreshList();
        }

        /// <summary>
        /// SequenceNumber is the identifier passed back to BackupService for restore and delete;
        /// the label, badge visibility and chip brushes are computed for each refresh in
        /// RefreshList.
        /// </summary>
        private sealed class BackupRow
        {
            public required int SequenceNumber { get; init; }
            public required string Description { get; init; }
            public required string CreatedLabel { get; init; }
            public required Visibility LatestBadgeVisibility { get; init; }
            public required Brush ChipBackground { get; init; }
            public required Brush ChipStroke { get; init; }
        }
    }
}
