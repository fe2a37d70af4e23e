/*
 * Replaces instant wheel scrolling on a ScrollViewer with eased animations and adds animated
 * horizontal, to-element and to-bottom scrolls. Each scroll animates a private attached double,
 * and that property's change callback pushes the value into ScrollToVerticalOffset or
 * ScrollToHorizontalOffset. Per-viewer destinations are kept in two static dictionaries, so quick
 * successive scrolls build on the pending destination rather than the current position. Each
 * animation's Completed handler then removes the entry once that destination is reached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BradaRo.Controls;

public static class SmoothScrollBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly DependencyProperty AnimatedOffsetProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedOffset", typeof(double), typeof(SmoothScrollBehavior),
            new PropertyMetadata(0.0, OnAnimatedOffsetChanged));

    private static readonly DependencyProperty AnimatedHorizontalOffsetProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedHorizontalOffset", typeof(double), typeof(SmoothScrollBehavior),
            new PropertyMetadata(0.0, OnAnimatedHorizontalOffsetChanged));

    /// <summary>
    /// Pending vertical destination per viewer. The wheel, ScrollToElement and ScrollToBottom all
    /// write here, so a wheel tick during a programmatic scroll continues from its destination.
    /// </summary>
    private static readonly Dictionary<ScrollViewer, double> Targets = new();
    private static readonly Dictionary<ScrollViewer, double> HorizontalTargets = new();

    /// <summary>
    /// A typical wheel notch reports a delta of 120, which moves about 108 pixels.
    /// </summary>
    private const double PixelsPerWheelDelta = 0.9;
    private static readonly Duration AnimationDuration = new(TimeSpan.FromMilliseconds(230));

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // The callback fires only on an actual change, so setting true twice never subscribes the
        // handler twice.
        if ((bool)e.NewValue)
        {
            sv.PreviewMouseWheel += OnPreviewMouseWheel;
        }
        else
        {
            sv.PreviewMouseWheel -= OnPreviewMouseWheel;
            // Only the vertical target is dropped here; a horizontal one goes when its animation
            // ends.
            Targets.Remove(sv);
        }
    }

    private static void OnAnimatedOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer sv)
            sv.ScrollToVerticalOffset((double)e.NewValue);
    }

    private static void OnAnimatedHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer sv)
            sv.ScrollToHorizontalOffset((double)e.NewValue);
    }

    public static void ScrollHorizontalBy(ScrollViewer scrollViewer, double delta, double durationMs = 320)
    {
        // Accumulates like the wheel does: two quick calls with delta 100 from offset 0 aim at 100
        // and then 200, clamped to 0..ScrollableWidth.
        double current = HorizontalTargets.TryGetValue(scrollViewer, out var t) ? t : scrollViewer.HorizontalOffset;
        double target = Math.Clamp(current + delta, 0, scrollViewer.ScrollableWidth);
        HorizontalTargets[scrollViewer] = target;

        var animation = new DoubleAnimation
        {
            From = scrollViewer.HorizontalOffset,
            To = target,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ForgetTargetWhenDone(animation, HorizontalTargets, scrollViewer, target);
        scrollViewer.BeginAnimation(AnimatedHorizontalOffsetProperty, animation);
    }

    private static void OnPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        // Marking the event handled stops the viewer's own instant wheel scroll.
        e.Handled = true;

        double current = Targets.TryGetValue(sv, out var t) ? t : sv.VerticalOffset;
        // Positive deltas scroll up. One notch down (delta -120) from a stored destination of 300
        // aims at 408, clamped to 0..ScrollableHeight.
        double target = Math.Clamp(current - e.Delta * PixelsPerWheelDelta, 0, sv.ScrollableHeight);
        Targets[sv] = target;

        var animation = new DoubleAnimation
        {
            // The animated property keeps the last animation's end, which a scrollbar drag or a
            // key press never moves, so the slide starts from where the view really is.
            From = sv.VerticalOffset,
            To = target,
            Duration = AnimationDuration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ForgetTargetWhenDone(animation, Targets, sv, target);
        // Beginning a new animation on the same property replaces the running one, so the slide
        // heads straight for the latest destination.
        sv.BeginAnimation(AnimatedOffsetProperty, animation);
    }

    /// <summary>
    /// Drops the viewer's stored destination once the view has arrived there, unless a newer
    /// scroll replaced it, so the next wheel tick starts from wherever the scrollbar or keyboard
    /// has moved the view since, and the dictionaries keep no viewer that has stopped moving.
    /// </summary>
    private static void ForgetTargetWhenDone(DoubleAnimation animation, Dictionary<ScrollViewer, double> targets, ScrollViewer sv, double target) =>
        animation.Completed += (_, _) =>
        {
            if (targets.TryGetValue(sv, out var stored) && stored == target) targets.Remove(sv);
        };

    public static void ScrollToElement(ScrollViewer scrollViewer, FrameworkElement target, double durationMs = 380)
    {
        // Returns without scrolling when the content is not a visual, since the element's position
        // is measured in the content's coordinates.
        if (scrollViewer.Content is not System.Windows.Media.Visual contentVisual) return;
        var transform = target.TransformToVisual(contentVisual);
        var pos = transform.Transform(new Point(0, 0));
        // Aims to put the element's top edge at the top of the view. An element near the end stops
        // at the furthest possible scroll.
        double targetOffset = Math.Clamp(pos.Y, 0, scrollViewer.ScrollableHeight);
        Targets[scrollViewer] = targetOffset;

        var animation = new DoubleAnimation
        {
            From = scrollViewer.VerticalOffset,
            To = targetOffset,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ForgetTargetWhenDone(animation, Targets, scrollViewer, targetOffset);
        scrollViewer.BeginAnimation(AnimatedOffsetProperty, animation);
    }

    public static void ScrollToBottom(ScrollViewer scrollViewer, double durationMs = 320)
    {
        // Uses ScrollableHeight as measured at this moment, so content added afterwards is not
        // followed.
        double target = scrollViewer.ScrollableHeight;
        Targets[scrollViewer] = target;

        var animation = new DoubleAnimation
        {
            From = scrollViewer.VerticalOffset,
            To = target,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ForgetTargetWhenDone(animation, Targets, scrollViewer, target);
        scrollViewer.BeginAnimation(AnimatedOffsetProperty, animation);
    }
}
