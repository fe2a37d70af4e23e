/*
 * Shows a fixed catalog of app entries as cards, each with a logo, a description and an optimize
 * button. The constructor maps the static Catalog through ToRow into private AppRow objects and
 * binds them to AppsList; ToRow builds each logo through BuildLogo and its image and circle
 * helpers. When AppsList is resized, the CardWidth dependency property is recomputed to split the
 * width into even columns. A card's button click reads the AppRow from the button's Tag, asks for
 * confirmation, runs AppOptimizeService.Optimize with the row's Id and shows the returned message
 * as info or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BradaRo.Controls;
using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Views
{
    public partial class AppsView : UserControl
    {
        // Width each column needs before another one fits beside it.
        private const double MinCardWidth = 230;
        // Horizontal space each card has to leave free for both sides' margins.
        private const double Gutter = 16;

        /// <summary>
        /// Registered as a dependency property, so the values set in AppsList_SizeChanged notify
        /// anything bound to it; it holds MinCardWidth until the first resize.
        /// </summary>
        public static readonly DependencyProperty CardWidthProperty =
            DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(AppsView),
                new PropertyMetadata(MinCardWidth));

        public double CardWidth
        {
            get => (double)GetValue(CardWidthProperty);
            set => SetValue(CardWidthProperty, value);
        }

        // Cards lay out as an even grid: SizeChanged works out how many
        // MinCardWidth columns fit the current area, then splits the
        // space evenly between them.
        public AppsView()
        {
            InitializeComponent();
            // ToRow runs for each view instance, so every AppsView gets its own logo elements,
            // since a UIElement can have only one visual parent.
            AppsList.ItemsSource = Catalog.Select(ToRow).ToList();
        }

        /// <summary>
        /// The list order is the card order. Each Id is the key passed to
        /// AppOptimizeService.Optimize, and each LogoKey picks a case in BuildLogo and in ToRow's
        /// background check; a LogoKey with no case there gets the grey fallback circle.
        /// </summary>
        private static readonly List<AppOptimizeEntry> Catalog = new()
        {
            new AppOptimizeEntry
            {
                Id = "chrome",
                Name = "Google Chrome",
                LogoKey = "chrome",
                Description = "Clears browser cache and relaunches Chrome with a higher process priority.",
            },
            new AppOptimizeEntry
            {
                Id = "firefox",
                Name = "Firefox",
                LogoKey = "firefox",
                Description = "Clears cache for every Firefox profile and relaunches the browser.",
            },
            new AppOptimizeEntry
            {
                Id = "edge",
                Name = "Microsoft Edge",
                LogoKey = "edge",
                Description = "Clears browser cache and relaunches Edge with a higher process priority.",
            },
            new AppOptimizeEntry
            {
                Id = "brave",
                Name = "Brave",
                LogoKey = "brave",
                Description = "Clears browser cache and relaunches Brave with a higher process priority.",
            },
            new AppOptimizeEntry
            {
                Id = "discord",
                Name = "Discord",
                LogoKey = "discord",
                Description = "Clears Discord cache and safely relaunches it through its updater.",
            },
            new AppOptimizeEntry
            {
                Id = "spotify",
                Name = "Spotify",
                LogoKey = "spotify",
                Description = "Clears Spotify cache and storage junk, then relaunches the app.",
            },
            new AppOptimizeEntry
            {
                Id = "obs",
                Name = "OBS",
                LogoKey = "obs",
                Description = "Clears OBS shader cache and crash logs, then relaunches OBS.",
            },
            new AppOptimizeEntry
            {
                Id = "streamlabs",
                Name = "Streamlabs",
                LogoKey = "streamlabs",
                Description = "Clears Streamlabs cache files and relaunches the application.",
            },
        };

        /// <summary>
        /// Worked example: a width of 700 gives (int)(700 / 230) = 3 columns, so CardWidth = 700 /
        /// 3 - 16 ≈ 217.3; any width under 230 still gives one column through Math.Max, so
        /// CardWidth can fall below MinCardWidth.
        /// </summary>
        private void AppsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero width, as while collapsed, would otherwise set CardWidth to 0 / 1 - 16 = -16.
            if (e.NewSize.Width <= 0)
                return;

            int columns = Math.Max(1, (int)(e.NewSize.Width / MinCardWidth));
            CardWidth = e.NewSize.Width / columns - Gutter;
        }

        /// <summary>
        /// Display-only projection of a catalog entry; Optimize_Click expects the button's Tag to
        /// hold one of these.
        /// </summary>
        private sealed class AppRow
        {
            public required string Id { get; init; }
            public required string Name { get; init; }
            public required string Description { get; init; }
            public required Brush LogoBackground { get; init; }
            public required UIElement LogoGlyph { get; init; }
        }

        /// <summary>
        /// Keys in the listed set get a transparent logo background; any key outside it gets the
        /// application's Brush.Bg.Elevated resource, and FindResource throws if that key is
        /// missing.
        /// </summary>
        private static AppRow ToRow(AppOptimizeEntry entry) => new()
        {
            Id = entry.Id,
            Name = entry.Name,
            Description = entry.Description,
            LogoBackground = entry.LogoKey is "discord" or "spotify" or "firefox" or "brave" or "obs" or "chrome" or "streamlabs"
                ? Brushes.Transparent
                : (Brush)Application.Current.FindResource("Brush.Bg.Elevated"),
            LogoGlyph = BuildLogo(entry.LogoKey),
        };

        /// <summary>
        /// Optimize is called synchronously here, so the UI thread is blocked until it returns.
        /// </summary>
        private void Optimize_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from anything other than a Button whose Tag is an AppRow are ignored.
            if (sender is not Button { Tag: AppRow row })
                return;

            // Choosing Cancel returns before the service is called.
            if (!AppDialogWindow.ConfirmInfo(Window.GetWindow(this),
                $"Optimize {row.Name}?",
                $"Close {row.Name} first if it's running, then continue - this clears its cache and relaunches it.",
                "Continue", "Cancel"))
                return;

            // The row's Id, not its display Name, selects what gets optimized.
            AppOptimizeResult result = AppOptimizeService.Optimize(row.Id);

            // Both dialogs show the service's own Message, titled with the app's name.
            if (result.Success)
                AppDialogWindow.ShowInfo(Window.GetWindow(this), row.Name, result.Message);
            else
                AppDialogWindow.ShowError(Window.GetWindow(this), row.Name, result.Message);
        }

        // Picks the logo for each app key, with a grey circle as fallback.
        private static UIElement BuildLogo(string key) => key switch
        {
            "chrome"     => GlowingImage("chrome-logo.png", "#FF4285F4"),
            "firefox"    => GlowingImage("firefox-logo.png", "#FFFF7139"),
            "edge"       => GlowingImage("edge-logo.png", "#FF35D6C5", size: 33),
            "brave"      => GlowingImage("brave-logo.png", "#FFFF4D20"),
            "discord"    => DiscordLogo(),
            "spotify"    => GlowingImage("spotify-logo.png", "#FF1ED760"),
            "obs"        => GlowingImage("obs-logo-transparent.png", "#FF8FA7FF"),
            "streamlabs" => GlowingImage("streamlabs-logo.png", "#FF80E3C2"),
            _            => CircledContent("#FF888888"),
        };

        // Wraps an arbitrary element (e.g. a TextBlock) in the same 40x40 circle
        // background the other logo icons use.
        internal static UIElement CircledContent(string hex, UIElement? content = null) => new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
            Child = content,
        };

        // The Discord logo, tinted with a soft matching glow.
        internal static UIElement DiscordLogo()
        {
            // Differs from GlowingImage only in its fixed 36 pixel size, a stronger, wider glow
            // (opacity 0.55, blur 12 against 0.35 and 9) and having no clip.
            var image = new Image
            {
                Width = 36,
                Height = 36,
                Stretch = Stretch.Uniform,
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/discord-logo.png", UriKind.Absolute)),
            };
            // ShadowDepth 0 centres the shadow under the image, so it shows as an even glow around
            // it instead of an offset shadow.
            image.Effect = new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#FF66B9FF"),
                Opacity = 0.55,
                BlurRadius = 12,
                ShadowDepth = 0,
            };
            // HighQuality scaling smooths the bitmap's resampling to its displayed size.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }

        // A full-colour PNG logo with a matching soft glow behind it.
        // The OBS logo is clipped to a circle to match the rest.
        internal static UIElement GlowingImage(
            string fileName,
            string glowHex,
            double size = 40)
        {
            // The pack URI resolves fileName against the Assets folder of the application's
            // resources.
            var image = new Image
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri($"pack://application:,,,/Assets/{fileName}", UriKind.Absolute)),
            };
            // Same zero-depth centred glow as the fixed-size logo builder, just softer and
            // tighter.
            image.Effect = new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString(glowHex),
                Opacity = 0.35,
                BlurRadius = 9,
                ShadowDepth = 0,
            };

            // Only this one file name is clipped; the circle is fixed at centre (20, 20) and
            // radius 20, the bounds of the default 40 pixel size, and does not follow the size
            // argument.
            if (fileName == "obs-logo-transparent.png")
            {
                image.Clip = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(20, 20), 20, 20);
            }

            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }
    }
}
