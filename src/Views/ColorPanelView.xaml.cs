using System.Windows;
using System.Windows.Controls;
using BradaRo.Controls;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class ColorPanelView : UserControl
{
    // Slider units: saturation in percent (100 = unchanged), hue in degrees (0 = unchanged).
    private const double DefaultSaturation = 100;
    private const double DefaultHue = 0;

    public ColorPanelView()
    {
        InitializeComponent();

        SaturationSlider.Value = DefaultSaturation;
        HueSlider.Value = DefaultHue;
        SaturationSlider.ValueChanged += Slider_ValueChanged;
        HueSlider.ValueChanged += Slider_ValueChanged;
        SaturationSlider.DragEnded += Slider_DragEnded;
        HueSlider.DragEnded += Slider_DragEnded;
        UpdateValueTexts();

        // The page is kept between visits, so the license is checked again each time it is shown.
        Loaded += (_, _) => RefreshLock();
    }

    private void RefreshLock()
    {
        // The screen effect is premium (AccessGrantRevoker turns it off when the license goes).
        var locked = !Session.HasLicense;
        SaturationSlider.IsEnabled = !locked;
        HueSlider.IsEnabled = !locked;
        ResetButton.IsEnabled = !locked;
        LockOverlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateValueTexts()
    {
        SaturationValueText.Text = $"{SaturationSlider.Value:0}%";
        HueValueText.Text = $"{HueSlider.Value:0}°";
    }

    private void Slider_ValueChanged(object? sender, EventArgs e) => UpdateValueTexts();

    private void Slider_DragEnded(object? sender, EventArgs e)
    {
        // A license can expire while the page is open.
        if (!Session.HasLicense)
        {
            RefreshLock();
            return;
        }

        // Stays on the UI thread: the calls only hand the matrix to Windows and return at once,
        // and the magnifier run-time is started here and released by App.OnExit on this thread.
        try
        {
            ScreenColorEffectService.Apply(SaturationSlider.Value / 100, HueSlider.Value);
        }
        catch (Exception ex)
        {
            AppDialogWindow.ShowError(Window.GetWindow(this), "Color Panel", ex.Message);
            return;
        }
        QuickSetupProgressService.MarkColorPanelCompleted();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        ScreenColorEffectService.Disable();
        SaturationSlider.Value = DefaultSaturation;
        HueSlider.Value = DefaultHue;
    }
}
