/*
 * Fades in every visible, non-blank TextBlock under a root element. Each block starts 8 ms after
 * the one before it, with the delay capped at 120 ms. Play queues the work on the dispatcher at
 * Loaded priority, so layout and visibility are settled before FindTextBlocks walks the visual
 * tree depth-first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BradaRo.Controls;

/// <summary>Fades visible text in with a brief staggered delay.</summary>
public static class TextReveal
{
    public static void Play(FrameworkElement root)
    {
        root.Dispatcher.BeginInvoke(() =>
        {
            // IsVisible is only meaningful after layout, so hidden or collapsed blocks keep their
            // current opacity.
            var items = FindTextBlocks(root).Where(x => x.IsVisible && !string.IsNullOrWhiteSpace(x.Text)).ToList();
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                // Opacity is zeroed first so the text stays hidden during its delay. Blocks at
                // index 15 and beyond all start at 120 ms.
                item.Opacity = 0;
                var animation = new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(210))
                {
                    BeginTime = System.TimeSpan.FromMilliseconds(System.Math.Min(index * 8, 120)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                item.BeginAnimation(UIElement.OpacityProperty, animation);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static IEnumerable<TextBlock> FindTextBlocks(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is TextBlock textBlock) yield return textBlock;
            // The walk also descends into a TextBlock's own children.
            foreach (var nested in FindTextBlocks(child)) yield return nested;
        }
    }
}
