/*
 * Greets the user, runs system detection on a worker thread, then lists the results as staggered
 * rows over drifting cloud images. After detection it prepares the main window at idle priority.
 * The Ready button scales and fades the content, then shows that window, or a fresh one if
 * preparation has not run, and closes itself. Both paths share _preparedMainWindow, so whichever
 * runs first creates the window and the other reuses it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BradaRo.Controls;

namespace BradaRo.Views
{
    public partial class WelcomeWindow : Window
    {
        /// <summary>
        /// Built in the background once detection finishes, so the Ready button can show it without
        /// a pause; holds the fallback window instead if Ready is clicked before that.
        /// </summary>
        private MainWindow? _preparedMainWindow;

        /// <summary>
        /// Runs after layout, so ActualWidth and ActualHeight are valid for the clip. Each await
        /// resumes on the UI thread, which lets the rows be filled directly.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var greeting = Greeting.ForCurrentTime();
            // Drops trailing exclamation marks from the first greeting line so the username can be
            // appended: a line such as "Hello!" with username U becomes "Hello U!".
            WelcomeGreetingText.Text = $"{greeting.Line1.TrimEnd('!')} {Services.Session.Username}!";
            BuildClouds();
            Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 20, 20);

            TextReveal.Play(ContentPanel);

            // Detect runs on the thread pool so hardware probing does not freeze the reveal
            // animation. PopulateDetectionList reads the static results only after it completes.
            await Task.Run(Services.SystemInfo.Detect);
            PopulateDetectionList();

            // ApplicationIdle defers the heavy MainWindow construction until pending rendering and
            // input work is done, so the row animations just started are not stalled.
            await Dispatcher.InvokeAsync(() =>
            {
                // Ready may already have shown the fallback window; a second one would stay hidden.
                if (_preparedMainWindow is not null) return;
                _preparedMainWindow = new MainWindow();
                _preparedMainWindow.PrepareInitialPage();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Loaded starts the greeting, detection and preparation sequence; SizeChanged keeps the
        /// rounded clip matched to the window size.
        /// </summary>
        public WelcomeWindow()
        {
            InitializeComponent();
            Loaded += Window_Loaded;
            SizeChanged += Window_SizeChanged;
        }

        private void PopulateDetectionList()
        {
            var osName = string.IsNullOrWhiteSpace(Services.SystemInfo.WindowsDisplayVersion)
                ? Services.SystemInfo.WindowsCaption
                : $"{Services.SystemInfo.WindowsCaption} {Services.SystemInfo.WindowsDisplayVersion}";
            WindowsValueText.Text = $"{osName} | {Environment.UserName}";

            ChassisValueText.Text = Services.SystemInfo.ChassisType;

            GpuValueText.Text = string.IsNullOrWhiteSpace(Services.SystemInfo.GpuDriverVersion)
                ? Services.SystemInfo.ShortenGpuName(Services.SystemInfo.GpuName)
                : $"{Services.SystemInfo.ShortenGpuName(Services.SystemInfo.GpuName)} | {Services.SystemInfo.GpuDriverVersion}";

            // Falls back to threads alone when the core count is zero or less. For example,
            // CpuCores 0 with 16 threads shows "16 Threads" rather than "0 Cores".
            var cpuCoresText = Services.SystemInfo.CpuCores > 0
                ? $"{Services.SystemInfo.CpuCores} Cores | {Services.SystemInfo.CpuThreads} Threads"
                : $"{Services.SystemInfo.CpuThreads} Threads";
            CpuValueText.Text = $"{Services.SystemInfo.ShortenCpuName(Services.SystemInfo.CpuName)} | {cpuCoresText}";

            MotherboardValueText.Text = string.IsNullOrWhiteSpace(Services.SystemInfo.BiosVersion)
                ? Services.SystemInfo.MotherboardModel
                : $"{Services.SystemInfo.MotherboardModel} | {Services.SystemInfo.BiosVersion}";

            // The 0.# format keeps at most one decimal, so 15.94 shows as "15.9 GB" and 16.0 as
            // "16 GB".
            MemoryValueText.Text = Services.SystemInfo.RamSpeedMhz > 0
                ? $"{Services.SystemInfo.RamTotalGb:0.#} GB | Max module speed {Services.SystemInfo.RamSpeedMhz:0} MHz"
                : $"{Services.SystemInfo.RamTotalGb:0.#} GB";

            StorageValueText.Text = string.IsNullOrWhiteSpace(Services.SystemInfo.DiskInterfaceType)
                ? $"{Services.SystemInfo.DiskModel} | {Services.SystemInfo.DiskTotalGb:0.#} GB"
                : $"{Services.SystemInfo.DiskModel} | {Services.SystemInfo.DiskInterfaceType} | {Services.SystemInfo.DiskTotalGb:0.#} GB";

            NetworkValueText.Text = string.IsNullOrWhiteSpace(Services.SystemInfo.NetworkAdapterType)
                ? Services.SystemInfo.NetworkAdapterName
                : $"{Services.SystemInfo.NetworkAdapterType} | {Services.SystemInfo.NetworkAdapterName}";
            AnimateDetectionRows();
        }

        private void AnimateDetectionRows()
        {
            Border[] rows = { WindowsRow, ChassisRow, GpuRow, CpuRow, MotherboardRow, MemoryRow, StorageRow, NetworkRow };
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                // The translate drives the entrance slide, and the scale is captured by this row's
                // hover handlers below.
                var scale = new ScaleTransform(1, 1);
                var translate = new TranslateTransform(0, 10);
                var group = new TransformGroup();
                group.Children.Add(scale);
                group.Children.Add(translate);
                row.RenderTransform = group;
                row.RenderTransformOrigin = new Point(0.5, 0.5);

                // Rows are staggered 55 ms apart, so the eighth row (index 7) starts at 385 ms and
                // finishes at 645 ms.
                var delay = TimeSpan.FromMilliseconds(i * 55);
                var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                row.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = delay, EasingFunction = ease });
                translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { BeginTime = delay, EasingFunction = ease });

                row.MouseEnter += (_, _) =>
                {
                    // With only a target value, the animation starts from the current scale, so
                    // leaving mid-hover reverses smoothly from wherever the row is.
                    var hover = new DoubleAnimation(1.015, TimeSpan.FromMilliseconds(140)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, hover);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, hover);
                };
                row.MouseLeave += (_, _) =>
                {
                    var normal = new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, normal);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, normal);
                };
            }
        }

        private void BuildClouds()
        {
            // The fixed seed gives the same cloud sizes, positions, opacities and speeds every
            // time the window opens.
            var random = new Random(31);
            var cloud = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/splash-cloud-exact.png"));
            for (var i = 0; i < 9; i++)
            {
                var cloudWidth = 18 + random.NextDouble() * 18;
                var image = new Image
                {
                    Source = cloud,
                    Width = cloudWidth,
                    Opacity = 0.045 + random.NextDouble() * 0.045,
                    Stretch = Stretch.Uniform,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                // Positions use the declared Width and Height, not the actual size: left ranges
                // from 18 to Width - 52, and top from 90 to Height - 80.
                Canvas.SetLeft(image, 18 + random.NextDouble() * (Width - 70));
                Canvas.SetTop(image, 90 + random.NextDouble() * (Height - 170));
                CloudLayer.Children.Add(image);

                // Each cloud rises by Height + 180 over 25 to 37 seconds, then jumps back to its
                // start and repeats.
                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = -(Height + 180),
                    Duration = TimeSpan.FromSeconds(25 + random.NextDouble() * 12),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                var translate = new TranslateTransform();
                image.RenderTransform = translate;
                translate.BeginAnimation(TranslateTransform.YProperty, animation);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

        private void ReadyButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast requires RootGrid to already carry a ScaleTransform as its render
            // transform; anything else throws InvalidCastException.
            var scale = (ScaleTransform)RootGrid.RenderTransform;
            var scaleUp = new DoubleAnimation { To = 1.08, Duration = TimeSpan.FromMilliseconds(480), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);

            // The fade runs from 120 ms to 520 ms, ending after the 480 ms scale-up, so the switch
            // happens once the content is fully transparent.
            var fadeOut = new DoubleAnimation { To = 0, BeginTime = TimeSpan.FromMilliseconds(120), Duration = TimeSpan.FromMilliseconds(400), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            fadeOut.Completed += (_, _) =>
            {
                // Falls back to a fresh, unprepared window if background preparation has not
                // finished, and keeps it so the preparation does not build another.
                var mainWindow = _preparedMainWindow ??= new MainWindow();
                // Reassigning MainWindow before Close moves the main-window role to the new
                // window, so under OnMainWindowClose shutdown closing this one does not end the
                // application.
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                Close();
            };
            RootGrid.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void PrepareMainWindow()
        {
            _preparedMainWindow = new MainWindow();
            _preparedMainWindow.PrepareInitialPage();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A geometry clip does not follow resizing, so it is rebuilt with 20-pixel rounded
            // corners at the new actual size.
            Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 20, 20);
        }
    }
}
