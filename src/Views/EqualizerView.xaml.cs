/*
 * Holds one audio engine per view and keeps three sliders, their dB labels and the engine's EQ in
 * step. Each slider change sends all three current values to the engine as a "Custom" preset.
 * Preset buttons write the sliders with change events suppressed, then push once. Output devices
 * are listed on Load, Start/Stop toggles the engine, and unloading the view stops it.
 */
using System.Windows;
using System.Windows.Controls;
using BradaRo.Audio;
using BradaRo.Controls;
using BradaRo.Services;

namespace BradaRo.Views;

/// <summary>
/// "Equalizer" tab — picks an output device, starts or stops the audio engine and drives a
/// 3-band EQ (bass, mids, treble) from sliders or presets.
/// </summary>
public partial class EqualizerView : UserControl
{
    private readonly AudioEngineService _engine = new();
    /// <summary>
    /// Set while ApplyPreset writes the sliders, so their ValueChanged events don't each push a
    /// partly updated preset.
    /// </summary>
    private bool _suppressSliderEvents;

    public EqualizerView()
    {
        InitializeComponent();
        Loaded += EqualizerView_Loaded;
        // Stops playback whenever the tab is unloaded, including when the user switches tabs, and
        // resets the button so it offers Start again.
        Unloaded += (_, _) => { _engine.Stop(); StartStopButton.Content = "Start"; };
        // Runs before Load, so the sliders and labels start at Flat and the engine holds that
        // preset before it is ever started.
        ApplyPreset(EqualizerPreset.Flat);
    }

    private void EqualizerView_Loaded(object sender, RoutedEventArgs e)
    {
        var devices = AudioEngineService.GetOutputDevices();
        OutputDeviceCombo.ItemsSource = devices;
        // With no devices nothing is selected, so Start reports "No output device".
        if (devices.Count > 0) OutputDeviceCombo.SelectedIndex = 0;
    }

    private void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning)
        {
            _engine.Stop();
            StartStopButton.Content = "Start";
            return;
        }

        if (OutputDeviceCombo.SelectedItem is not AudioDeviceInfo selected)
        {
            AppDialogWindow.ShowError(Window.GetWindow(this), "No output device", "Pick an output device first.");
            return;
        }

        // Start returns false on failure. LastError may still be null, so fallback text is
        // supplied.
        if (!_engine.Start(selected.Id))
        {
            AppDialogWindow.ShowError(Window.GetWindow(this), "Couldn't start", _engine.LastError ?? "Audio engine failed to start for an unknown reason.");
            return;
        }
        StartStopButton.Content = "Stop";
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSliderEvents) return;
        PushCurrentValuesToEngine();
    }

    private void PushCurrentValuesToEngine()
    {
        BassValueText.Text = FormatDb(BassSlider.Value);
        MidsValueText.Text = FormatDb(MidsSlider.Value);
        TrebleValueText.Text = FormatDb(TrebleSlider.Value);
        // All three bands are always sent together, not just the slider that moved.
        _engine.SetPreset(new EqualizerPreset("Custom", BassSlider.Value, MidsSlider.Value, TrebleSlider.Value));
    }

    private void Preset_Flat_Click(object sender, RoutedEventArgs e) => ApplyPreset(EqualizerPreset.Flat);

    private void Preset_Footsteps_Click(object sender, RoutedEventArgs e) => ApplyPreset(EqualizerPreset.Footsteps);

    private void ApplyPreset(EqualizerPreset preset)
    {
        _suppressSliderEvents = true;
        BassSlider.Value = preset.BassDb;
        MidsSlider.Value = preset.MidsDb;
        TrebleSlider.Value = preset.TrebleDb;
        // The flag is cleared before the single push, so later user drags are handled normally.
        _suppressSliderEvents = false;
        PushCurrentValuesToEngine();
    }

    /// <summary>
    /// The sign is added only for zero or above: 3.5 gives "+3.5 dB", 0 gives "+0.0 dB", and -4
    /// gives "-4.0 dB" from the format's own minus.
    /// </summary>
    private static string FormatDb(double value) => $"{(value >= 0 ? "+" : "")}{value:0.0} dB";
}
