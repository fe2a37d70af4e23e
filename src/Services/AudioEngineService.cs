using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BradaRo.Audio;

namespace BradaRo.Services;

public sealed class AudioDeviceInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
}

public sealed class AudioEngineService : IDisposable
{
    /// <summary>
    /// Built for 48000 Hz until Start rebuilds it for the rate the capture device reports; the
    /// last preset is kept to carry over.
    /// </summary>
    private ThreeBandEqualizer _equalizer = new(48000);
    private EqualizerPreset? _preset;
    private WasapiLoopbackCapture? _capture;
    private WasapiOut? _output;
    private BufferedWaveProvider? _buffer;
    private bool _stereoFloat;

    public bool IsRunning { get; private set; }
    public string? LastError { get; private set; }

    public static List<AudioDeviceInfo> GetOutputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator
            .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(d => new AudioDeviceInfo { Id = d.ID, Name = d.FriendlyName })
            .ToList();
    }

    public void SetPreset(EqualizerPreset preset)
    {
        _preset = preset;
        _equalizer.SetPreset(preset);
    }

    public bool Start(string outputDeviceId)
    {
        // Calling Start while already running returns true and ignores the requested device.
        if (IsRunning)
            return true;

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Captures what the default output device is playing (loopback) in its own format and replays it,
            // equalized, on the chosen output device.
            var captureDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var targetDevice = enumerator.GetDevice(outputDeviceId);

            _capture = new WasapiLoopbackCapture(captureDevice);
            // Filtering needs interleaved stereo 32-bit float; any other format is passed through
            // untouched in OnDataAvailable.
            _stereoFloat = _capture.WaveFormat.Channels == 2 &&
                           _capture.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat &&
                           _capture.WaveFormat.BitsPerSample == 32;
            // The band frequencies are only right at the rate the samples arrive in.
            _equalizer = new ThreeBandEqualizer(_capture.WaveFormat.SampleRate);
            if (_preset is not null) _equalizer.SetPreset(_preset);
            _buffer = new BufferedWaveProvider(_capture.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
            };

            _output = new WasapiOut(targetDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
            // The handler is attached before recording starts so no early capture buffers are
            // missed.
            _capture.DataAvailable += OnDataAvailable;
            _output.Init(_buffer);
            _capture.StartRecording();
            _output.Play();
            IsRunning = true;
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Stop tears down whatever was partly created, so a failed Start leaves the service
            // reusable.
            Stop();
            return false;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_buffer is null)
            return;

        if (!_stereoFloat)
        {
            // Unexpected format (not stereo 32-bit float) - pass through unfiltered rather than guess at a mapping.
            _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            return;
        }

        // Example: 20 bytes give 5 floats, and masking with ~1 keeps 4 so L/R pairs never split.
        int sampleCount = e.BytesRecorded / sizeof(float) & ~1; // whole stereo pairs only
        if (sampleCount <= 0)
            return;

        // NAudio reuses e.Buffer across callbacks, so the samples are copied out, processed,
        // and copied into a fresh byte array before being handed to the buffered provider.
        var samples = new float[sampleCount];
        Buffer.BlockCopy(e.Buffer, 0, samples, 0, sampleCount * sizeof(float));
        _equalizer.Process(samples);

        var bytes = new byte[sampleCount * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Stop()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            try { _capture.StopRecording(); } catch { }
            _capture.Dispose();
            _capture = null;
        }
        if (_output is not null)
        {
            try { _output.Stop(); } catch { }
            _output.Dispose();
            _output = null;
        }
        // The buffer is dropped after capture is detached, so a late callback sees null and
        // returns.
        _buffer = null;
        IsRunning = false;
    }

    public void Dispose() => Stop();
}
