/*
 * Shows a label and a bar whose filled part is Value's share of the host's width, with Value read
 * as a 0-to-1 fraction. Label changes, value changes and host resizes all redraw it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BradaRo.Controls;

public partial class PowerMetricBar : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(PowerMetricBar),
            new PropertyMetadata("", OnLabelChanged));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(PowerMetricBar),
            new PropertyMetadata(0.0, OnValueChanged));

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public PowerMetricBar()
    {
        InitializeComponent();
        this.Loaded += (_, _) => UpdateVisual();
    }

    private void BarHost_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => UpdateVisual();

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((PowerMetricBar)d).UpdateVisual();

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((PowerMetricBar)d).UpdateVisual();

    private void UpdateVisual()
    {
        // The label is set before the width check, so it shows even before layout.
        LabelText.Text = Label;
        double width = BarHost.ActualWidth;
        if (width <= 0) return;
        // For example, 0.3 on a 200-pixel host fills 60 pixels; values below 0 fill nothing and
        // values above 1 fill all of it.
        FillBar.Width = width * Math.Clamp(Value, 0, 1);
    }
}
