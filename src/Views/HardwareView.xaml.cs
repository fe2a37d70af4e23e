using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BradaRo.Controls;
using BradaRo.Services;

namespace BradaRo.Views;

public partial class HardwareView : UserControl
{
    private sealed class GroupCard
    {
        public required string Name { get; init; }
        public required string TypeLabel { get; init; }
        public required IReadOnlyList<ReadingRow> Readings { get; init; }
    }

    /// <summary>Load readings show as a bar (BarValue 0 to 1), every other reading as name + value.</summary>
    private sealed class ReadingRow
    {
        public required string Name { get; init; }
        public required string Value { get; init; }
        public required string BarLabel { get; init; }
        public required double BarValue { get; init; }
        public required Visibility TextVisibility { get; init; }
        public required Visibility BarVisibility { get; init; }
    }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private HardwareMonitorService? _monitor;
    // The previous monitor's close; the next open waits for it, since both load and unload the
    // same sensor driver.
    private Task _closing = Task.CompletedTask;
    private bool _shown;
    private bool _opening;
    private bool _reading;

    public HardwareView()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += HardwareView_Loaded;
        Unloaded += HardwareView_Unloaded;
    }

    private async void HardwareView_Loaded(object sender, RoutedEventArgs e)
    {
        _shown = true;
        // A Loaded that comes while an earlier open is still running leaves the start to it.
        if (_opening) return;

        if (_monitor is null)
        {
            _opening = true;
            var closing = _closing;
            HardwareMonitorService monitor;
            try
            {
                // The constructor loads the sensor driver, which is slow.
                monitor = await Task.Run(async () =>
                {
                    await closing;
                    return new HardwareMonitorService(fullSensorSweep: true);
                });
            }
            catch (Exception ex)
            {
                _opening = false;
                StatusText.Text = "Hardware sensors could not be opened.";
                AppDialogWindow.ShowError(Window.GetWindow(this), "Hardware", ex.Message);
                return;
            }
            _opening = false;
            _monitor = monitor;
            // Left the page while the driver was loading.
            if (!_shown)
            {
                CloseMonitor();
                return;
            }
        }

        _timer.Start();
        await RefreshAsync();
    }

    private void HardwareView_Unloaded(object sender, RoutedEventArgs e)
    {
        _shown = false;
        _timer.Stop();
        // A read under way still uses the monitor; RefreshAsync closes it when the read returns.
        if (!_reading) CloseMonitor();
    }

    private async Task RefreshAsync()
    {
        if (_monitor is not { } monitor || _reading) return;

        _reading = true;
        IReadOnlyList<HardwareGroup> groups;
        try
        {
            groups = await Task.Run(monitor.ReadAll);
        }
        catch (Exception ex)
        {
            _reading = false;
            // Stopped so a failing read does not raise a dialog every tick; the next visit retries.
            _timer.Stop();
            if (!_shown)
            {
                CloseMonitor();
                return;
            }
            StatusText.Text = "Hardware sensors could not be read.";
            AppDialogWindow.ShowError(Window.GetWindow(this), "Hardware", ex.Message);
            return;
        }
        _reading = false;

        if (!_shown)
        {
            CloseMonitor();
            return;
        }

        StatusText.Text = groups.Count == 0
            ? "No sensors were reported on this PC."
            : "Live readings, updated every few seconds.";
        GroupList.ItemsSource = groups.Select(ToCard).ToList();
    }

    private void CloseMonitor()
    {
        if (_monitor is not { } monitor) return;
        _monitor = null;
        // Closing unloads the driver, so it runs off the UI thread; a failed close must not stop
        // the next open, which awaits this task.
        _closing = Task.Run(() =>
        {
            try { monitor.Dispose(); }
            catch { }
        });
    }

    private static GroupCard ToCard(HardwareGroup group) => new()
    {
        Name = group.Name,
        TypeLabel = group.TypeLabel,
        Readings = group.Sensors.Select(ToRow).ToList(),
    };

    private static ReadingRow ToRow(SensorReading reading)
    {
        var isLoad = reading.Kind == SensorKind.Load;
        return new ReadingRow
        {
            Name = reading.Name,
            Value = reading.FormattedValue,
            BarLabel = $"{reading.Name}  {reading.FormattedValue}",
            // Load is a percent; the bar takes a fraction.
            BarValue = reading.RawValue / 100,
            TextVisibility = isLoad ? Visibility.Collapsed : Visibility.Visible,
            BarVisibility = isLoad ? Visibility.Visible : Visibility.Collapsed,
        };
    }
}
