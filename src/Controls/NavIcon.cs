/*
 * Defines attached properties that let any element carry icon settings: a geometry, a stroke
 * thickness (default 1.5), a size (default 17) and a raster source string. None of them has a
 * change callback, so setting one only stores the value for whatever reads it through the getters
 * or a binding.
 */
using System.Windows;
using System.Windows.Media;

namespace BradaRo.Controls;

public static class NavIcon
{
    /// <summary>
    /// Data and RasterSource have no default metadata, so they read null until set.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.RegisterAttached("Data", typeof(Geometry), typeof(NavIcon));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.RegisterAttached("StrokeThickness", typeof(double), typeof(NavIcon), new PropertyMetadata(1.5));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.RegisterAttached("Size", typeof(double), typeof(NavIcon), new PropertyMetadata(17.0));

    public static readonly DependencyProperty RasterSourceProperty =
        DependencyProperty.RegisterAttached("RasterSource", typeof(string), typeof(NavIcon));

    public static void SetData(DependencyObject element, Geometry? value) => element.SetValue(DataProperty, value);
    public static Geometry? GetData(DependencyObject element) => (Geometry?)element.GetValue(DataProperty);

    public static void SetStrokeThickness(DependencyObject element, double value) => element.SetValue(StrokeThicknessProperty, value);
    public static double GetStrokeThickness(DependencyObject element) => (double)element.GetValue(StrokeThicknessProperty);

    public static void SetSize(DependencyObject element, double value) => element.SetValue(SizeProperty, value);
    public static double GetSize(DependencyObject element) => (double)element.GetValue(SizeProperty);

    public static void SetRasterSource(DependencyObject element, string? value) => element.SetValue(RasterSourceProperty, value);
    public static string? GetRasterSource(DependencyObject element) => (string?)element.GetValue(RasterSourceProperty);
}
