/*
 * Draws a horizontal slider on a canvas. The track is inset by the thumb radius on each side and
 * filled with either a plain brush or a rainbow gradient, and a thumb with a shadow sits at the
 * value's fraction of that track. A left-button press captures the mouse and sets the value from
 * the pointer's x position, and moves keep updating it until release or lost capture, which raise
 * DragEnded once per drag. Property changes, loading and resizes all lead to UpdateVisual, and
 * value changes also raise ValueChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BradaRo.Controls;

public partial class GradientSlider : UserControl
{
    // Frozen brushes used as dependency-property defaults, shared across all instances.
    private static readonly SolidColorBrush DefaultThumbColor = CreateFrozenBrush(0x6F, 0xA8, 0xDC);
    private static readonly SolidColorBrush DefaultPlainTrackColor = CreateFrozenBrush(0x5D, 0x93, 0xC7);

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(GradientSlider),
            new PropertyMetadata(0.0, OnLayoutAffectingChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(GradientSlider),
            new PropertyMetadata(100.0, OnLayoutAffectingChanged));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(GradientSlider),
            new PropertyMetadata(0.0, OnValueChanged));

    public static readonly DependencyProperty TrackKindProperty =
        DependencyProperty.Register(nameof(TrackKind), typeof(SliderTrackKind), typeof(GradientSlider),
            new PropertyMetadata(SliderTrackKind.Plain, OnLayoutAffectingChanged));

    public static readonly DependencyProperty ThumbColorProperty =
        DependencyProperty.Register(nameof(ThumbColor), typeof(Brush), typeof(GradientSlider),
            new PropertyMetadata(DefaultThumbColor, OnLayoutAffectingChanged));

    public static readonly DependencyProperty PlainTrackColorProperty =
        DependencyProperty.Register(nameof(PlainTrackColor), typeof(Brush), typeof(GradientSlider),
            new PropertyMetadata(DefaultPlainTrackColor, OnLayoutAffectingChanged));

    /// <summary>
    /// Half the thumb's width. The track starts and ends this far inside the canvas so the thumb
    /// centre can reach both ends without being clipped.
    /// </summary>
    private const double ThumbRadius = 8;
    /// <summary>
    /// True from a left-button press on the canvas until the first mouse-up or capture loss; mouse
    /// moves change the value only while it is set.
    /// </summary>
    private bool _dragging;

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    /// <summary>
    /// The clamp runs only for sets through this property, but UpdateVisual clamps its own
    /// fraction, so a value set straight through SetValue still draws the thumb on the track. When
    /// Minimum is above Maximum, this setter always stores Minimum.
    /// </summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, Math.Max(Minimum, Math.Min(Maximum, value))); }
    public SliderTrackKind TrackKind { get => (SliderTrackKind)GetValue(TrackKindProperty); set => SetValue(TrackKindProperty, value); }
    public Brush ThumbColor { get => (Brush)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
    public Brush PlainTrackColor { get => (Brush)GetValue(PlainTrackColorProperty); set => SetValue(PlainTrackColorProperty, value); }

    public event EventHandler? ValueChanged;
    public event EventHandler? DragEnded;

    public GradientSlider()
    {
        InitializeComponent();
        // Before layout the canvas width is zero and UpdateVisual returns early, so it runs again
        // once the control has loaded.
        this.Loaded += (_, _) => UpdateVisual();
    }

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void RootCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        // Capture keeps move and up events coming to the canvas even when the pointer leaves it
        // mid-drag.
        RootCanvas.CaptureMouse();
        UpdateValueFromMouse(e.GetPosition(RootCanvas).X);
        e.Handled = true;
    }

    private void RootCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        UpdateValueFromMouse(e.GetPosition(RootCanvas).X);
    }

    private void RootCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        // Cleared before releasing capture because the release raises LostMouseCapture, which then
        // returns early; this way DragEnded fires once per drag.
        _dragging = false;
        RootCanvas.ReleaseMouseCapture();
        DragEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Capture taken away mid-drag (another window, a dialog) ends the drag as a mouse-up would;
    /// after a mouse-up _dragging is already false.
    /// </summary>
    private void RootCanvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        DragEnded?.Invoke(this, EventArgs.Empty);
    }

    private void RootCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => UpdateVisual();

    private void UpdateValueFromMouse(double mouseX)
    {
        double usableWidth = RootCanvas.ActualWidth - ThumbRadius * 2;
        // A canvas no wider than the thumb leaves no track to map onto, so the value stays as it
        // is.
        if (usableWidth <= 0) return;
        // Maps the pointer to 0..1 along the inset track. With a 216-pixel canvas the track is 200
        // wide, so x = 108 gives (108 - 8) / 200 = 0.5, which is 50 for the default 0..100 range;
        // points outside the track clamp to 0 or 1.
        double fraction = Math.Max(0, Math.Min(1, (mouseX - ThumbRadius) / usableWidth));
        Value = Minimum + fraction * (Maximum - Minimum);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var slider = (GradientSlider)d;
        slider.UpdateVisual();
        // Raised after the redraw, for drags and programmatic sets alike. The property callback
        // runs only on a real change, so setting the same number again raises nothing.
        slider.ValueChanged?.Invoke(slider, EventArgs.Empty);
    }

    private static void OnLayoutAffectingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((GradientSlider)d).UpdateVisual();

    private void UpdateVisual()
    {
        double width = RootCanvas.ActualWidth;
        // Falls back to the declared Height while layout has not yet given the control an actual
        // height.
        double height = ActualHeight > 0 ? ActualHeight : Height;
        if (width <= 0 || double.IsNaN(width)) return;

        double usableWidth = Math.Max(0, width - ThumbRadius * 2);

        Canvas.SetLeft(Track, ThumbRadius);
        Canvas.SetTop(Track, (height - Track.Height) / 2);
        Track.Width = usableWidth;
        // In rainbow mode a new gradient brush is built on every call.
        Track.Background = TrackKind == SliderTrackKind.Rainbow ? BuildRainbowBrush() : PlainTrackColor;

        // An empty or inverted range puts the thumb at the left end instead of dividing by zero.
        // With range 0..100, value 25 and usable width 200, the fraction is 0.25 and the thumb
        // centre is 8 + 50 = 58, so its left edge is at 50.
        double fraction = Maximum > Minimum ? (Value - Minimum) / (Maximum - Minimum) : 0;
        fraction = Math.Max(0, Math.Min(1, fraction));
        double thumbX = ThumbRadius + fraction * usableWidth;
        double cy = height / 2;

        Canvas.SetLeft(Thumb, thumbX - ThumbRadius);
        Canvas.SetTop(Thumb, cy - ThumbRadius);

        Canvas.SetLeft(ThumbShadow, thumbX - ThumbRadius);
        // The shadow takes the thumb's position, one pixel lower.
        Canvas.SetTop(ThumbShadow, cy - ThumbRadius + 1);

        Thumb.Fill = ThumbColor;
    }

    private static LinearGradientBrush BuildRainbowBrush()
    {
        var brush = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0.5), EndPoint = new System.Windows.Point(1, 0.5) };
        var stops = new[]
        {
            Color.FromRgb(0xFF, 0x00, 0x00), Color.FromRgb(0xFF, 0xA5, 0x00), Color.FromRgb(0xFF, 0xFF, 0x00),
            Color.FromRgb(0x00, 0xDC, 0x00), Color.FromRgb(0x00, 0xDC, 0xDC), Color.FromRgb(0x00, 0x64, 0xFF),
            Color.FromRgb(0xC8, 0x00, 0xDC), Color.FromRgb(0xFF, 0x00, 0x00)
        };
        // Spreads eight stops evenly at offsets 0, 1/7 and so on up to 1. The first and last
        // colours are the same, so both ends of the track match.
        for (int i = 0; i < stops.Length; i++)
            brush.GradientStops.Add(new GradientStop(stops[i], i / (double)(stops.Length - 1)));
        return brush;
    }
}
