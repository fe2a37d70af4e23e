/*
 * Fills a canvas with the given number of glowing white dots at random spots inside the given
 * window size, each twinkling forever. A dot's peak opacity is 50–100% of maxOpacity, and it fades
 * between 12% of that peak and the peak. Each fade takes 1.1–2.4 seconds per direction and starts
 * after up to 0.8 seconds, so the dots fall out of step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace BradaRo.Controls;

internal static class StarField
{
    private static readonly Random Rng = new();

    public static void BuildStars(Canvas layer, int count, double minSize, double maxSize, double maxOpacity,
        double windowWidth = 440, double windowHeight = 600)
    {
        for (int i = 0; i < count; i++)
        {
            double size = minSize + Rng.NextDouble() * (maxSize - minSize);
            // Each dot starts fully transparent and is cached as a bitmap at three times its size,
            // so its blurred glow need not be redrawn as its opacity changes.
            var star = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = Brushes.White,
                Opacity = 0,
                Effect = new DropShadowEffect
                {
                    Color = Colors.White,
                    Opacity = 0.9,
                    BlurRadius = size * 3,
                    ShadowDepth = 0
                },
                CacheMode = new BitmapCache { EnableClearType = false, SnapsToDevicePixels = true, RenderAtScale = 3 }
            };

            Canvas.SetLeft(star, Rng.NextDouble() * windowWidth);
            Canvas.SetTop(star, Rng.NextDouble() * windowHeight);
            layer.Children.Add(star);

            // For example, maxOpacity 0.8 with a draw of 0.5 gives a peak of 0.6 and a low of
            // 0.072.
            double peakOpacity = maxOpacity * (0.5 + Rng.NextDouble() * 0.5);
            double dur = 1.1 + Rng.NextDouble() * 1.3;

            var anim = new DoubleAnimation
            {
                From = peakOpacity * 0.12,
                To = peakOpacity,
                Duration = TimeSpan.FromSeconds(dur),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(Rng.NextDouble() * 0.8)
            };
            star.BeginAnimation(UIElement.OpacityProperty, anim);
        }
    }
}
