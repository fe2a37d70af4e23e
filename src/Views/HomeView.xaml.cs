using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using BradaRo.Services;

namespace BradaRo.Views
{
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Fires when a dashboard card is clicked and the user wants to jump to that screen.
        /// The argument is the navigation key of the target page.
        /// </summary>
        public event System.Action<string>? NavigateRequested;

        public static readonly DependencyProperty AnimatedPercentProperty =
            DependencyProperty.Register(
                nameof(AnimatedPercent),
                typeof(double),
                typeof(HomeView),
                new PropertyMetadata(double.NaN, (d, e) =>
                {
                    var view = (HomeView)d;
                    double value = (double)e.NewValue;
                    // NaN is the "no value yet" marker; skipping it keeps the label as it is
                    // instead of printing "NaN%".
                    if (!double.IsNaN(value))
                        view.CurrentPercentText.Text = $"{value:0}%";
                }));

        public double AnimatedPercent
        {
            get => (double)GetValue(AnimatedPercentProperty);
            set => SetValue(AnimatedPercentProperty, value);
        }

        private const int MaxSamples = 40;
        private const double ChartHeight = 160.0;

        private readonly Queue<double> _cpuSamples = new();
        private readonly Queue<double> _gpuSamples = new();
        private readonly Queue<double> _ramSamples = new();

        private SystemUsageMonitor? _monitor;
        private DispatcherTimer? _timer;
        private string _lastTab = "CPU";
        private bool _starsBuilt;
        private double _tweaksAppliedRatio;

        // Live Game Boost status (polled while Home is loaded). The installed-game list is
        // cached after the first scan; the process/arm check runs each tick.
        private DispatcherTimer? _boostStatusTimer;
        private List<InstalledGame>? _boostGamesCache;
        private TweakService? _boostTweakService;
        private bool _boostStatusInFlight;
        private string? _boostArtForGame;

        private int _boostLastPid;
        private string? _boostLastName;

        public HomeView()
        {
            InitializeComponent();
            Loaded += HomeView_Loaded;
            Unloaded += HomeView_Unloaded;
        }

        private async void HomeView_Loaded(object sender, RoutedEventArgs e)
        {
            // Greeting and stat-row state can be applied without touching the heavy dashboard
            // detection services, so do that before the first awaited scan.
            ApplyTimeOfDayGreeting();
            ApplyTabColors(_lastTab);
            PlayEntranceStagger();

            // Stars are added once per instance; a later Loaded would otherwise add another 18 to
            // the same layer.
            if (!_starsBuilt)
            {
                _starsBuilt = true;
                // Before the first layout pass the size can still be 0, so fixed fallbacks of 1100
                // x 700 are used for placing the stars.
                double w = RootGrid.ActualWidth > 0 ? RootGrid.ActualWidth : 1100;
                double h = RootGrid.ActualHeight > 0 ? RootGrid.ActualHeight : 700;
                BradaRo.Controls.StarField.BuildStars(StarLayer, count: 18, minSize: 1.0, maxSize: 2.0, maxOpacity: 0.5, windowWidth: w, windowHeight: h);
            }

            // Run device detection off the UI thread before the device name is displayed.
            await Task.Run(SystemInfo.Detect);
            // Unloaded may have run during detection; the timers and monitor below would then
            // never be stopped, so the next Loaded starts them instead.
            if (!IsLoaded) return;
            // This line waits for detection because CpuName is filled by SystemInfo.Detect.
            DeviceNameText.Text = SystemInfo.CpuName;

            // Backups card stat - the real count of restore points.
            _ = LoadBackupCountAsync();

            // Quick Setup status icons.
            _ = RefreshQuickSetupStatusAsync();
            _ = RefreshAccountStatusAsync();
            _ = CheckForUpdateAsync();
            _ = RefreshBoostStatusAsync();

            // The installed-game list is cached after the first scan, so each tick only
            // re-checks the running process and the applied tweaks.
            if (_boostStatusTimer is null)
                _boostStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Loaded can run more than once for the same instance (navigating away and back).
            // Removing the handler before adding it keeps exactly one subscription on the reused
            // timer.
            _boostStatusTimer.Tick -= BoostStatusTimer_Tick;
            _boostStatusTimer.Tick += BoostStatusTimer_Tick;
            _boostStatusTimer.Start();

            // A new monitor and a new sampling timer are made on every load; Unloaded disposes the
            // monitor and stops the timer so the old one stops drawing.
            _monitor = new SystemUsageMonitor();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
            // Paint the first sample immediately rather than waiting for the first tick.
            Timer_Tick(this, EventArgs.Empty);
        }

        /// <summary>Dashboard greeting based on local time of day.</summary>
        private void ApplyTimeOfDayGreeting()
        {
            var (greet, subtitle) = BradaRo.Controls.Greeting.ForCurrentTime();
            // The greeting sits on one line and "<Username>!" on the next, so strip the
            // trailing "!" from the greeting phrasing.
            GreetingText.Text = greet.TrimEnd('!') + ",";
            GreetingNameText.Text = BradaRo.Services.Session.Username + "!";
            GreetingSubtitleText.Text = subtitle;
        }

        /// <summary>
        /// Ask the update service whether the server has a newer version. If yes and we
        /// can download + SHA-verify it, surface the restart banner.
        /// Runs once per Home load.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            var result = await AppUpdateService.CheckForUpdateAsync();
            // The banner needs both a download URL and a hash; without either, the update is not
            // fetched.
            if (!result.UpdateAvailable || result.DownloadUrl is null || result.Sha256 is null)
                return;

            // The banner shows only after the download reports success against the expected
            // SHA-256, so Restart always has a downloaded package to apply.
            bool downloaded = await AppUpdateService.DownloadUpdateAsync(result.DownloadUrl, result.Sha256);
            if (!downloaded)
                return;

            UpdateBannerTitle.Text = $"Update ready - v{result.LatestVersion}";
            UpdateBannerSubtitle.Text = string.IsNullOrWhiteSpace(result.Notes)
                ? "Restart to apply."
                : result.Notes;
            UpdateBanner.Visibility = Visibility.Visible;
        }

        private void RestartToUpdate_Click(object sender, RoutedEventArgs e) =>
            AppUpdateService.ApplyUpdateAndRestart();

        private async Task LoadBackupCountAsync()
        {
            // List restore points on a background thread - users with lots of
            // backup points could otherwise stall the Home view's initial paint.
            var (exists, points, _) = await Task.Run(new BackupService().ListRestorePoints);
            // When the restore-point store does not exist, the label shows "0 backups found" and
            // ignores the list.
            BackupCountText.Text = exists
                ? $"{points.Count} backup{(points.Count == 1 ? "" : "s")} found"
                : "0 backups found";

            // Backup status icon: X if none, check if at least one backup exists.
            SetStatusIcon(BackupStatusIcon, exists && points.Count > 0);
        }

        private async Task RefreshQuickSetupStatusAsync()
        {
            SetStatusIcon(ColorPanelStatusIcon, QuickSetupProgressService.ColorPanelCompleted);
            SetStatusIcon(AdvancedStatusIcon, QuickSetupProgressService.AdvancedCompleted);
            // Tweaks row goes green when at least one registry tweak is currently
            // applied to the system.
            bool anyApplied = await Task.Run(() =>
            {
                var tw = new TweakService();
                foreach (var t in Data.TweakCatalog.All)
                    if (tw.IsEnabled(t.Id)) return true;
                return false;
            });
            SetStatusIcon(TweaksStatusIcon, anyApplied);
        }

        private async Task RefreshAccountStatusAsync()
        {
            // Plan label from the cached Session state. "Booster" pass replaces "Pro".
            AccountPlanText.Text = Session.IsBoosterSession ? "Booster"
                                  : Session.HasLicense      ? (Session.Product ?? "Pro")
                                  :                            "Free";

            // Applied / total tweaks. Enumerating the catalog hits the registry for
            // every tweak so do it off-thread, then update the mini bar.
            var (applied, total) = await Task.Run(() =>
            {
                var tw = new TweakService();
                int appliedCount = 0;
                foreach (var t in Data.TweakCatalog.All)
                    if (tw.IsEnabled(t.Id)) appliedCount++;
                return (appliedCount, Data.TweakCatalog.All.Count);
            });
            TweaksAppliedCountText.Text = $"{applied} / {total}";
            // A zero total would divide by zero, so the ratio falls back to 0 (empty bar).
            _tweaksAppliedRatio = total > 0 ? (double)applied / total : 0;
            UpdateTweaksAppliedBar();
        }

        /// <summary>Bar fill is ratio × current track width; run when either changes.</summary>
        private void TweaksBarHost_SizeChanged(object sender, SizeChangedEventArgs e) =>
            UpdateTweaksAppliedBar();

        private void UpdateTweaksAppliedBar()
        {
            double trackW = TweaksBarHost.ActualWidth;
            // Before layout the track has no width; the size-changed handler calls this again once
            // it does.
            if (trackW <= 0) return;
            // Clamped so the fill never exceeds the track. Example: 12 of 48 applied on a 200 px
            // track gives 50 px.
            TweaksAppliedFill.Width = trackW * Math.Clamp(_tweaksAppliedRatio, 0, 1);
        }

        private void AccountStatusCard_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("Category:System");

        /// <summary>App Booster card → jump to the Game Boost page.</summary>
        private void AppBoosterCard_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("GameBoost");

        private void SetStatusIcon(System.Windows.Shapes.Path icon, bool isDone)
        {
            // Swap both the glyph (check / cross) and its color.
            icon.Data = Geometry.Parse(isDone
                ? "M12,3 A9,9 0 1 1 11.99,3 M7.5,12 L10.5,15 L16.5,9"
                : "M12,3 A9,9 0 1 1 11.99,3 M9,9 L15,15 M15,9 L9,15");
            // The brush keys come from application resources; FindResource throws if a key is
            // missing.
            icon.Stroke = (Brush)FindResource(isDone ? "Brush.Risk.Safe" : "Brush.Risk.Advanced");
        }

        private void HomeView_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer?.Stop();
            _boostStatusTimer?.Stop();
            _monitor?.Dispose();
            _monitor = null;
        }

        /// <summary>
        /// async void is needed for the event handler; exceptions inside the refresh are caught
        /// there, so none escape into the dispatcher.
        /// </summary>
        private async void BoostStatusTimer_Tick(object? sender, EventArgs e) => await RefreshBoostStatusAsync();

        /// <summary>
        /// Drives the App Booster HUD from the real engine state: detected game and whether
        /// the power preset tweaks are applied. Disk/registry work runs on the
        /// thread pool; all UI writes come back on the dispatcher.
        /// </summary>
        private async Task RefreshBoostStatusAsync()
        {
            // Ticks every 5 seconds can overlap a slow scan; a tick that arrives while the
            // previous refresh is still awaiting returns at once instead of queuing a second scan.
            // The flag is only touched on the dispatcher thread, so no lock is needed.
            if (_boostStatusInFlight) return;
            _boostStatusInFlight = true;
            try
            {
                var (detected, powerApplied) = await Task.Run(() =>
                {
                    // The installed-game scan runs only the first time; later ticks reuse the
                    // sorted list, so games installed while Home stays loaded are not seen until
                    // the view is recreated.
                    _boostGamesCache ??= GameDetectionService.GetAllInstalledGames()
                        .OrderBy(g => g.Name).ToList();
                    _boostTweakService ??= new TweakService();
                    // The last PID and name are passed back in so the scan can start from the
                    // previously detected game. Both are reset to 0 and null when nothing is
                    // detected.
                    return (
                        game: GameBoostView.ScanForKnownGame(_boostGamesCache, _boostLastPid, _boostLastName),
                        powerApplied: GameBoostView.PowerPresetIds.All(_boostTweakService.IsEnabled));
                });

                if (detected is null)
                {
                    _boostLastPid = 0;
                    _boostLastName = null;
                    BoostCardTitle.Text = "App Booster";
                    BoostStatusDot.Fill = (Brush)FindResource("Brush.Text.Tertiary");
                    // Passing null removes the pulse animation left over from the "Boosting"
                    // state; without it the local Opacity set on the next line would stay hidden
                    // behind the animated value.
                    BoostStatusDot.BeginAnimation(OpacityProperty, null);
                    BoostStatusDot.Opacity = 1;
                    BoostStatusText.Text = "No game running";
                    BoostStatusText.Foreground = (Brush)FindResource("Brush.Text.Secondary");
                    BoostConfigText.Text = "Per-game tweak profiles that apply automatically when you launch a game.";
                    BoostArtHost.Visibility = Visibility.Collapsed;
                    // Forgotten so the art is fetched and shown again when the game restarts.
                    _boostArtForGame = null;
                    return;
                }

                var (name, pid, _) = detected.Value;

                _boostLastPid = pid;
                _boostLastName = name;

                BoostCardTitle.Text = name;
                if (powerApplied)
                {
                    var green = Color.FromRgb(0x4A, 0xDE, 0x80);
                    BoostStatusDot.Fill = new SolidColorBrush(green);
                    BoostStatusText.Text = "Boosting";
                    BoostStatusText.Foreground = new SolidColorBrush(green);

                    // Live indicator: the green dot pulses while the power
                    // preset is applied, so the HUD visibly reacts to actual state.
                    BoostStatusDot.BeginAnimation(OpacityProperty, new DoubleAnimation
                    {
                        From = 0.45,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(900),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever
                    });
                    BoostConfigText.Text =
                        "Active: Game Mode · GameDVR off · No network throttling " +
                        "· MMCSS priority · background apps stepped back";
                }
                else
                {
                    // Same as the no-game branch: clear the pulse before setting a fixed opacity.
                    BoostStatusDot.BeginAnimation(OpacityProperty, null);
                    BoostStatusDot.Opacity = 1;
                    var amber = Color.FromRgb(0xF5, 0xA6, 0x23);
                    BoostStatusDot.Fill = new SolidColorBrush(amber);
                    BoostStatusText.Text = "Detected - not boosted";
                    BoostStatusText.Foreground = new SolidColorBrush(amber);
                    BoostConfigText.Text = $"Open Game Boost and arm the ring to boost {name}.";
                }

                // Game artwork (SteamGridDB) behind the HUD - fetched once per game.
                if (_boostArtForGame != name)
                {
                    _boostArtForGame = name;
                    string? steamId = _boostGamesCache?.FirstOrDefault(g => g.Name == name)?.SteamAppId;
                    var art = await SteamGridDbService.TryGetGridArtworkAsync(name, steamId);
                    // The await above can outlast a game switch; if a later tick has moved
                    // _boostArtForGame to another game, this result is dropped so old art never
                    // covers the new title.
                    if (art is not null && _boostArtForGame == name)
                    {
                        try
                        {
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            bmp.BeginInit();
                            // OnLoad reads the whole stream during EndInit, and Freeze makes the
                            // bitmap immutable, so the image no longer depends on the MemoryStream
                            // afterwards.
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bmp.StreamSource = new MemoryStream(art);
                            bmp.EndInit();
                            bmp.Freeze();
                            BoostArtImage.Source = bmp;
                            BoostArtHost.Visibility = Visibility.Visible;
                        }
                        catch
                        {
                            BoostArtHost.Visibility = Visibility.Collapsed;
                        }
                    }
                    else if (_boostArtForGame == name)
                    {
                        BoostArtHost.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch
            {
                // Non-fatal - the HUD simply keeps its last rendered state.
            }
            finally
            {
                _boostStatusInFlight = false;
            }
        }

        private async void Timer_Tick(object? sender, EventArgs e)
        {
            if (_monitor is null) return;
            // The reads use a local copy, so the background lambda never sees the field turn null
            // during Unloaded.
            var monitor = _monitor;

            // Hardware reads can be slow, so all three run on the thread pool instead
            // of the UI thread, and the result is discarded if the view has been unloaded
            // before the read finished.
            var (cpu, gpu, ram) = await Task.Run(() =>
                (monitor.ReadCpuPercent(), monitor.ReadGpuPercent(), monitor.ReadRamPercent()));

            // _monitor is nulled in Unloaded. Checking it again after the await stops a read that
            // finished late from writing samples and redrawing an unloaded view.
            if (_monitor is null) return;   // Unloaded while reads were in-flight.

            Enqueue(_cpuSamples, cpu);
            Enqueue(_gpuSamples, gpu);
            Enqueue(_ramSamples, ram);
            RedrawActiveTab(isTabSwitch: false);
        }

        private static void Enqueue(Queue<double> samples, double? value)
        {
            // A failed read (null) is stored as NaN so the queue keeps one slot per tick and the
            // chart's time axis stays even; DrawChart draws NaN as 0 and the percent label shows
            // "N/A".
            samples.Enqueue(value ?? double.NaN);
            while (samples.Count > MaxSamples) samples.Dequeue();
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            RedrawActiveTab(isTabSwitch: true);
        }

        private void RedrawActiveTab(bool isTabSwitch)
        {
            // Tab Checked events can fire while the XAML is still being loaded; Loaded
            // follows up with a real draw.
            if (!IsLoaded) return;

            string tab = TabGpu.IsChecked == true ? "GPU"
                      : TabRam.IsChecked == true ? "RAM"
                      : "CPU";

            var samples = tab switch
            {
                "GPU" => _gpuSamples,
                "RAM" => _ramSamples,
                _     => _cpuSamples
            };

            var deviceName = tab switch
            {
                "GPU" => SystemInfo.GpuName,
                "RAM" => $"{SystemInfo.RamTotalGb:0.#} GB RAM",
                _     => SystemInfo.CpuName
            };
            DeviceNameText.Text = deviceName;

            double last = samples.Count > 0 ? samples.Last() : double.NaN;
            if (!double.IsNaN(last))
            {
                // While no value has been shown yet, AnimatedPercent is NaN (its default), so the
                // first animation starts at the target and does not sweep up from 0.
                double from = double.IsNaN(AnimatedPercent) ? last : AnimatedPercent;
                var anim = new DoubleAnimation(from, last, TimeSpan.FromMilliseconds(500))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                BeginAnimation(AnimatedPercentProperty, anim);
            }
            else
            {
                // A null animation stops the running number tween so it cannot overwrite the "N/A"
                // set next.
                BeginAnimation(AnimatedPercentProperty, null);
                CurrentPercentText.Text = "N/A";
            }

            // Crossfade + pulse only fires on an actual tab change (not the every-1.5s
            // data refresh) so repeated ticks don't keep rocking the UI.
            if (isTabSwitch && tab != _lastTab)
            {
                ApplyTabColors(tab);
                FadeChart();
                PulsePercentText();
            }
            _lastTab = tab;

            DrawChart(samples);
        }

        /// <summary>
        /// Each child of HomeContentPanel fades + slides up ~16px with a small cumulative
        /// delay (0,80,160,240,320ms) on first Loaded, so the dashboard "settles in" rather
        /// than snapping. Runs once per HomeView instance; further navigations away/back
        /// don't re-animate.
        /// </summary>
        private bool _entrancePlayed;

        private void PlayEntranceStagger()
        {
            // Runs once per instance; returning to Home does not replay it.
            if (_entrancePlayed) return;
            _entrancePlayed = true;

            // Each child starts 80 ms after the previous one: 0, 80, 160 ms and so on.
            int delayMs = 0;
            foreach (var child in HomeContentPanel.Children)
            {
                if (child is not FrameworkElement fe) continue;
                // Opacity and offset are set before the animations start so nothing shows at its
                // final place for one frame.
                fe.Opacity = 0;
                var slide = new TranslateTransform(0, 16);
                fe.RenderTransform = slide;

                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320))
                {
                    BeginTime = TimeSpan.FromMilliseconds(delayMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                fe.BeginAnimation(OpacityProperty, fadeIn);

                var slideIn = new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(380))
                {
                    BeginTime = TimeSpan.FromMilliseconds(delayMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                slide.BeginAnimation(TranslateTransform.YProperty, slideIn);

                delayMs += 80;
            }
        }

        private void ApplyTabColors(string tab)
        {
            var (stroke, area, glow) = tab switch
            {
                "GPU" => (
                    (Brush)FindResource("Brush.Chart.Gpu.Stroke"),
                    (Brush)FindResource("Brush.Chart.Gpu.Area"),
                    (Color)FindResource("Color.Chart.Gpu")),
                "RAM" => (
                    (Brush)FindResource("Brush.Chart.Ram.Stroke"),
                    (Brush)FindResource("Brush.Chart.Ram.Area"),
                    (Color)FindResource("Color.Chart.Ram")),
                _     => (
                    (Brush)FindResource("Brush.Chart.Cpu.Stroke"),
                    (Brush)FindResource("Brush.Chart.Cpu.Area"),
                    (Color)FindResource("Color.Chart.Cpu"))
            };

            UsagePolyline.Stroke = stroke;
            UsageArea.Fill = area;
            ChartGlow.Color = glow;
            // The percent text, glow and device icon share one color per tab.
            CurrentPercentText.Foreground = new SolidColorBrush(glow);

            // GPU shows the device image; CPU and RAM use a vector hardware
            // silhouette tinted with the tab color.
            if (tab == "GPU")
            {
                DeviceIcon.Visibility = Visibility.Collapsed;
                DeviceIconImage.Visibility = Visibility.Visible;
            }
            else
            {
                DeviceIconImage.Visibility = Visibility.Collapsed;
                DeviceIcon.Visibility = Visibility.Visible;
                DeviceIcon.Data = Geometry.Parse(tab == "RAM"
                    ? "M4,9 h16 v7 h-16 Z M7,9 v-3 M11,9 v-3 M15,9 v-3 M19,9 v-3 M7,16 v2 M12,16 v2 M17,16 v2"
                    : "M9,9 h6 v6 h-6 Z M5,5 h14 v14 h-14 Z M9,2 v3 M15,2 v3 M9,19 v3 M15,19 v3 M2,9 h3 M2,15 h3 M19,9 h3 M19,15 h3");
                DeviceIcon.Stroke = new SolidColorBrush(glow);
            }
        }

        /// <summary>Opacity dip (90ms) and rise (220ms) on the chart so the old trace
        /// doesn't snap straight into the new one.</summary>
        private void FadeChart()
        {
            var fadeOut = new DoubleAnimation(1, 0.15, TimeSpan.FromMilliseconds(90));
            var fadeIn = new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(220))
            {
                BeginTime = TimeSpan.FromMilliseconds(90)
            };

            var sb = new Storyboard();
            sb.Children.Add(fadeOut);
            sb.Children.Add(fadeIn);
            Storyboard.SetTarget(fadeOut, ChartCanvas);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(OpacityProperty));
            Storyboard.SetTarget(fadeIn, ChartCanvas);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(OpacityProperty));
            sb.Begin();
        }

        /// <summary>Subtle 1.12→1.0 scale pop on the percent text, 220ms.</summary>
        private void PulsePercentText()
        {
            var scale = new ScaleTransform(1, 1);
            CurrentPercentText.RenderTransform = scale;
            // Scale from the right edge because the text is right-aligned; scaling from the left
            // would push it past the chart edge.
            CurrentPercentText.RenderTransformOrigin = new Point(1, 0.5);   // Right-anchored.

            var pulse = new DoubleAnimation(1.12, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The same animation drives both axes so the scale stays uniform.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The chart's x spacing depends on its width, so a resize redraws the current samples
            // without the tab-switch effects.
            RedrawActiveTab(isTabSwitch: false);
        }

        private void DrawChart(Queue<double> samples)
        {
            var linePoints = new PointCollection();
            var areaPoints = new PointCollection();

            double[] values = samples.ToArray();
            double w = ChartCanvas.ActualWidth;
            // With no samples or no width yet, both shapes are cleared instead of left with stale
            // points.
            if (values.Length == 0 || w <= 0)
            {
                UsagePolyline.Points = linePoints;
                UsageArea.Points = areaPoints;
                return;
            }

            // The x spacing is always computed for a full window of MaxSamples points, so the
            // spacing does not change while the queue fills. Example: width 390 gives 390 / 39 =
            // 10 px per sample.
            double stepX = w / (MaxSamples - 1);
            // With 10 of 40 samples, startIndex is 30, so the trace covers x = 300..390 and grows
            // in from the right edge.
            int startIndex = MaxSamples - values.Length;   // Right-align partial queue.

            for (int i = 0; i < values.Length; i++)
            {
                double v = double.IsNaN(values[i]) ? 0 : Math.Clamp(values[i], 0, 100);
                double x = (startIndex + i) * stepX;
                // Canvas y runs downward, so 0% maps to y = 160 (the bottom) and 100% to y = 0.
                // Example: 25% gives 160 - 40 = 120.
                double y = ChartHeight - (v / 100.0 * ChartHeight);
                linePoints.Add(new Point(x, y));
                areaPoints.Add(new Point(x, y));
            }

            // Close the area back down to the baseline.
            areaPoints.Add(new Point((startIndex + values.Length - 1) * stepX, ChartHeight));
            areaPoints.Add(new Point(startIndex * stepX, ChartHeight));

            UsagePolyline.Points = linePoints;
            UsageArea.Points = areaPoints;
        }

        private void BackupsCard_Click(object sender, RoutedEventArgs e) =>
            // Backups card duplicates the nav: bounce straight to the Backups page so
            // the user doesn't need to find the sidebar nav.
            NavigateRequested?.Invoke("Backups");

        private void QuickSetup_Backup_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("Backups");

        private void QuickSetup_Tweaks_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("Category:System");

        private void QuickSetup_ColorPanel_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("ColorPanel");

        private void QuickSetup_Advanced_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("Advanced");

        private void AiAssistantCard_Click(object sender, RoutedEventArgs e) =>
            NavigateRequested?.Invoke("AiAssistant");
    }
}
