/*
 * Captures audio from the default Windows capture device through WASAPI, converts it to 16 kHz
 * 16-bit mono, and builds an in-memory WAV file while publishing smoothed level bars.
 * StartRecording builds the chain capture → BufferedWaveProvider → MediaFoundationResampler →
 * WaveFileWriter over a MemoryStream. Each OnDataAvailable callback pushes device bytes through
 * that chain and updates the bars and the running peak. StopRecording stops the device, waits a
 * bounded time for its stopped event, drains leftover audio, classifies the take with
 * ResolveStopReason, and returns WAV bytes only for an Ok take. All per-take state is guarded by
 * _gate and reset by CleanupRecording_NoLock, and bar levels are posted to the context given at
 * construction.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Desktop.Services;

public sealed class RecordingService : IDisposable
{
    public const int BarCount = 10;
    /// <summary>
    /// At TargetFormat's 32000 bytes per second this is 0.2 s of resampled audio, not counting the
    /// WAV header.
    /// </summary>
    public const int MinimumRecordingBytes = 6400;
    /// <summary>
    /// Compared against the peak of the smoothed 0–1 bar levels, so it marks speech once any bar
    /// slice reaches an RMS of about 0.0057 (0.08 / 14).
    /// </summary>
    public const float SpeechDetectionThreshold = 0.08f;
    /// <summary>
    /// Multiplies a slice's RMS before clamping, so any RMS of about 0.0714 or more shows as a full
    /// bar of 1.0.
    /// </summary>
    private const float LevelSensitivity = 14f;
    /// <summary>
    /// On each update where a bar's new level is lower, its smoothed value drops to 75 % of its
    /// previous value instead of falling at once.
    /// </summary>
    private const float ReleaseFactor = 0.75f;

    /// <summary>
    /// Shared by the UI-thread calls and the WASAPI callback thread; every per-take field below is
    /// read and written only under this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly SynchronizationContext _syncContext;
    /// <summary>
    /// _barLevels is scratch space for one chunk's raw levels, while _smoothedBarLevels keeps
    /// decayed values between callbacks.
    /// </summary>
    private readonly float[] _barLevels;
    private readonly float[] _smoothedBarLevels;

    private MMDevice? _captureDevice;
    private WasapiCapture? _capture;
    private BufferedWaveProvider? _buffered;
    private MediaFoundationResampler? _resampler;
    private MemoryStream? _outputStream;
    private WaveFileWriter? _writer;
    private byte[]? _resampleBuffer;
    /// <summary>
    /// Set by OnRecordingStopped so StopRecording can wait for the device's final callback.
    /// </summary>
    private ManualResetEventSlim? _recordingStopped;
    /// <summary>
    /// Counts resampled PCM bytes written to the WAV writer in the current take.
    /// </summary>
    private int _bytesRecorded;
    private float _peakLevelDuringRecording;
    private bool _disposed;

    public bool LastRecordingHadSpeech { get; private set; }
    public int LastBytesRecorded { get; private set; }
    public float LastPeakLevel { get; private set; }
    public RecordingStopReason LastStopReason { get; private set; }
    public string? LastCaptureDeviceName { get; private set; }
    public string? LastStartError { get; private set; }

    /// <summary>
    /// 16000 Hz, 16-bit, mono gives 32000 bytes per second and a BlockAlign of 2.
    /// </summary>
    private static readonly WaveFormat TargetFormat = new(16000, 16, 1);

    /// <summary>
    /// The longest wait for the device's final callback when a take stops, so a stuck WASAPI
    /// callback thread cannot leave the UI unresponsive for long.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Checks run in a fixed order, so the first match wins: a running take with 6000 bytes is
    /// TooShort whatever its peak, and one with 6400 bytes but peak 0.05 is NoSpeech.
    /// </summary>
    internal static RecordingStopReason ResolveStopReason(
        bool captureWasRunning,
        bool startFailed,
        int bytesRecorded,
        float peakLevel)
    {
        // A start error only counts as Failed when capture never ran; StopRecording passes
        // startFailed as true only when LastStartError is set.
        if (startFailed && !captureWasRunning)
        {
            return RecordingStopReason.Failed;
        }

        if (!captureWasRunning)
        {
            return RecordingStopReason.NotStarted;
        }

        if (bytesRecorded < MinimumRecordingBytes)
        {
            return RecordingStopReason.TooShort;
        }

        if (peakLevel < SpeechDetectionThreshold)
        {
            return RecordingStopReason.NoSpeech;
        }

        return RecordingStopReason.Ok;
    }

    public RecordingService(SynchronizationContext syncContext)
    {
        _syncContext = syncContext;
        _barLevels = new float[BarCount];
        _smoothedBarLevels = new float[BarCount];
    }

    public bool IsRecording
    {
        get
        {
            lock (_gate)
            {
                // _capture is non-null only between a successful start and cleanup, so it stands
                // for an active take.
                return _capture is not null;
            }
        }
    }

    /// <summary>Normalized voice levels (0–1) for the top overlay bars; also used for silence detection.</summary>
    public event EventHandler<float[]>? BarLevelsChanged;

    /// <summary>
    /// Does nothing when disposed or already recording; any exception records its message, sets
    /// Failed, and tears down whatever was partly built.
    /// </summary>
    public void StartRecording()
    {
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            if (_capture is not null)
            {
                return;
            }

            try
            {
                // Resets every Last* result so they describe only this take.
                _bytesRecorded = 0;
                _peakLevelDuringRecording = 0f;
                LastRecordingHadSpeech = false;
                LastBytesRecorded = 0;
                LastPeakLevel = 0f;
                LastStartError = null;
                LastStopReason = RecordingStopReason.NotStarted;
                LastCaptureDeviceName = null;
                Array.Clear(_smoothedBarLevels);
                _outputStream = new MemoryStream();
                _recordingStopped = new ManualResetEventSlim(false);

                // The synchronization context is cleared while WasapiCapture is created, so the
                // capture is not bound to the GUI thread's context: the audio thread waiting on the
                // GUI queue while the GUI thread waits on the audio thread would deadlock.
                var originalContext = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                try
                {
                    _captureDevice = WasapiCapture.GetDefaultCaptureDevice();
                    _capture = new WasapiCapture(_captureDevice, useEventSync: true, audioBufferMillisecondsLength: 50);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(originalContext);
                }

                // The 3 s buffer drops overflow instead of throwing, and ReadFully false lets
                // reads return only what is buffered rather than padding with silence.
                _buffered = new BufferedWaveProvider(_capture.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    ReadFully = false,
                    BufferDuration = TimeSpan.FromSeconds(3),
                };

                _resampler = new MediaFoundationResampler(_buffered, TargetFormat)
                {
                    ResamplerQuality = 60,
                };

                _writer = new WaveFileWriter(_outputStream, TargetFormat);
                // 32000 / 5 = 6400 bytes, room for 0.2 s of target audio per read.
                _resampleBuffer = new byte[TargetFormat.AverageBytesPerSecond / 5];
                LastCaptureDeviceName = _captureDevice.FriendlyName;

                // Handlers are attached before StartRecording so the first callback is not missed.
                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += OnRecordingStopped;
                _capture.StartRecording();
            }
            catch (Exception ex)
            {
                LastStartError = ex.InnerException?.Message ?? ex.Message;
                LastStopReason = RecordingStopReason.Failed;
                // Keeps a name already set and otherwise takes it from a device that was obtained
                // before the failure.
                LastCaptureDeviceName ??= _captureDevice?.FriendlyName;
                CleanupRecording_NoLock();
            }
        }
    }

    /// <summary>
    /// Returns the whole WAV file (header and PCM) only when the take resolves to Ok; otherwise
    /// null, with the reason in LastStopReason.
    /// </summary>
    public byte[]? StopRecording()
    {
        WasapiCapture? capture;
        ManualResetEventSlim? stopped;
        lock (_gate)
        {
            if (_capture is null)
            {
                LastBytesRecorded = 0;
                LastPeakLevel = 0f;
                LastRecordingHadSpeech = false;
                LastStopReason = ResolveStopReason(false, LastStartError is not null, 0, 0f);
                return null;
            }

            capture = _capture;
            stopped = _recordingStopped;
            // Unsubscribing under the lock stops new chunks, while the stop and wait run outside
            // it because a callback still in flight needs _gate to finish.
            capture.DataAvailable -= OnDataAvailable;
        }

        try
        {
            capture.StopRecording();
            // Waits for the audio thread to settle before the drain and cleanup below; the 2 s
            // StopTimeout keeps the UI from hanging if the device never reports the stop.
            stopped?.Wait(StopTimeout);
        }
        catch
        {
            // ignore WASAPI stop errors; buffered PCM may still be usable
        }

        lock (_gate)
        {
            // Draining first lets leftover buffered audio count toward the byte total and peak
            // before the take is classified.
            DrainResampler_NoLock();

            var bytesRecorded = _bytesRecorded;
            var peakLevel = _peakLevelDuringRecording;
            LastBytesRecorded = bytesRecorded;
            LastPeakLevel = peakLevel;
            LastRecordingHadSpeech = peakLevel >= SpeechDetectionThreshold;
            LastStopReason = ResolveStopReason(true, false, bytesRecorded, peakLevel);

            // Disposing the writer finalizes the WAV header sizes before the stream's bytes are
            // copied.
            _writer?.Dispose();
            _writer = null;

            byte[]? wavBytes = null;
            if (_outputStream is not null && LastStopReason == RecordingStopReason.Ok)
            {
                wavBytes = _outputStream.ToArray();
            }

            CleanupRecording_NoLock();
            // An empty array makes RaiseBarLevelsChanged post all-zero bars, which resets the
            // overlay.
            RaiseBarLevelsChanged(Array.Empty<float>());
            return wavBytes;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before stopping so later StartRecording calls return at once; the
        // stopped take's bytes are dropped.
        _disposed = true;
        StopRecording();
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        _recordingStopped?.Set();
    }

    /// <summary>
    /// Runs on the capture thread for each device chunk.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
        {
            return;
        }

        lock (_gate)
        {
            // These are null after cleanup, so a callback arriving after a stop does nothing.
            if (_buffered is null || _resampler is null || _writer is null || _resampleBuffer is null)
            {
                return;
            }

            _buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
            // Asks the resampler only for about as much output as this input chunk represents, so
            // reads keep pace with capture.
            var bytesToRead = EstimateOutputBytes(e.BytesRecorded, _capture!.WaveFormat);
            EnsureResampleBuffer(bytesToRead);
            var read = _resampler.Read(_resampleBuffer, 0, bytesToRead);
            if (read <= 0)
            {
                return;
            }

            _writer.Write(_resampleBuffer, 0, read);
            _bytesRecorded += read;
            UpdateLevels(_resampleBuffer, read);
        }
    }

    /// <summary>
    /// Caller must hold _gate; reads at most 8 full buffers while input remains, so the drain
    /// cannot loop without end.
    /// </summary>
    private void DrainResampler_NoLock()
    {
        if (_resampler is null || _writer is null || _resampleBuffer is null || _buffered is null)
        {
            return;
        }

        for (var drain = 0; drain < 8 && _buffered.BufferedBytes > 0; drain++)
        {
            var read = _resampler.Read(_resampleBuffer, 0, _resampleBuffer.Length);
            if (read <= 0)
            {
                break;
            }

            _writer.Write(_resampleBuffer, 0, read);
            _bytesRecorded += read;
            UpdateLevels(_resampleBuffer, read);
        }
    }

    /// <summary>
    /// Bars rise at once and fall by ReleaseFactor: a smoothed 0.8 with incoming 0.2 becomes 0.6,
    /// and with incoming 0.7 it becomes 0.7.
    /// </summary>
    private void UpdateLevels(byte[] buffer, int byteCount)
    {
        CalculateBarLevels(buffer, byteCount, _barLevels);

        for (var i = 0; i < BarCount; i++)
        {
            var incoming = _barLevels[i];
            if (incoming >= _smoothedBarLevels[i])
            {
                _smoothedBarLevels[i] = incoming;
            }
            else
            {
                _smoothedBarLevels[i] *= ReleaseFactor;
                if (incoming > _smoothedBarLevels[i])
                {
                    _smoothedBarLevels[i] = incoming;
                }
            }
        }

        RaiseBarLevelsChanged(_smoothedBarLevels);

        // A decayed value never exceeds the value it came from, so this peak equals the highest
        // raw bar level seen during the take.
        for (var i = 0; i < BarCount; i++)
        {
            _peakLevelDuringRecording = Math.Max(_peakLevelDuringRecording, _smoothedBarLevels[i]);
        }
    }

    /// <summary>
    /// Caller must hold _gate; releases the capture chain, the output stream and the stop event,
    /// then zeroes the counters for the next take.
    /// </summary>
    private void CleanupRecording_NoLock()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            try
            {
                _capture.Dispose();
            }
            catch
            {
                // ignore
            }

            _capture = null;
        }

        _captureDevice?.Dispose();
        _captureDevice = null;

        _resampler?.Dispose();
        _resampler = null;
        _buffered = null;
        _resampleBuffer = null;

        _writer?.Dispose();
        _writer = null;

        _outputStream?.Dispose();
        _outputStream = null;

        _recordingStopped?.Dispose();
        _recordingStopped = null;

        _bytesRecorded = 0;
        _peakLevelDuringRecording = 0f;
        Array.Clear(_smoothedBarLevels);
    }

    private void EnsureResampleBuffer(int bytesToRead)
    {
        // The buffer only ever grows, so it is never reallocated for a smaller read.
        if (_resampleBuffer is not null && _resampleBuffer.Length >= bytesToRead)
        {
            return;
        }

        _resampleBuffer = new byte[Math.Max(bytesToRead, TargetFormat.AverageBytesPerSecond / 5)];
    }

    /// <summary>
    /// For a 48 kHz stereo float device (384000 bytes/s), a 19200-byte chunk gives 1600 bytes, plus
    /// 8 of headroom is 1608, already a multiple of 2.
    /// </summary>
    private static int EstimateOutputBytes(int inputBytes, WaveFormat sourceFormat)
    {
        // A zero or negative source rate would divide by zero, so one sample block is requested
        // instead.
        if (sourceFormat.AverageBytesPerSecond <= 0)
        {
            return TargetFormat.BlockAlign;
        }

        // The long multiply keeps large chunks from overflowing int before the division.
        var estimated = (int)((long)inputBytes * TargetFormat.AverageBytesPerSecond / sourceFormat.AverageBytesPerSecond);
        var withHeadroom = estimated + TargetFormat.BlockAlign * 4;
        // Rounds down to a whole BlockAlign so reads end on a sample boundary, with one block as
        // the minimum.
        return Math.Max(withHeadroom - (withHeadroom % TargetFormat.BlockAlign), TargetFormat.BlockAlign);
    }

    private void RaiseBarLevelsChanged(float[] levels)
    {
        // Copies the levels so the posted handler is not affected by the next callback overwriting
        // the shared array; empty input becomes all zeros.
        var snapshot = levels.Length == 0 ? new float[BarCount] : (float[])levels.Clone();
        // Post is asynchronous, so the capture thread does not wait on the UI thread.
        _syncContext.Post(_ => BarLevelsChanged?.Invoke(this, snapshot), null);
    }

    /// <summary>
    /// Splits a 16-bit PCM buffer into <paramref name="levels"/>.Length slices and turns each
    /// slice's RMS into a 0–1 bar level.
    /// </summary>
    private static void CalculateBarLevels(byte[] buffer, int byteCount, Span<float> levels)
    {
        levels.Clear();
        var sampleCount = byteCount / 2;
        if (sampleCount == 0)
        {
            return;
        }

        // For 1600 samples and 10 bars each slice has 160 samples; the last bar also takes any
        // remainder, and with fewer samples than bars the bars past the end stay 0.
        var samplesPerBar = Math.Max(1, sampleCount / levels.Length);
        for (var bar = 0; bar < levels.Length; bar++)
        {
            var start = bar * samplesPerBar;
            var end = bar == levels.Length - 1 ? sampleCount : Math.Min(sampleCount, (bar + 1) * samplesPerBar);
            if (start >= end)
            {
                continue;
            }

            double sum = 0;
            var n = 0;
            for (var i = start; i < end; i++)
            {
                var offset = i * 2;
                if (offset + 1 >= byteCount)
                {
                    break;
                }

                // Scales the signed sample to the range −1 to just under 1.
                var sample = BitConverter.ToInt16(buffer, offset) / 32768.0;
                sum += sample * sample;
                n++;
            }

            if (n == 0)
            {
                continue;
            }

            var rms = Math.Sqrt(sum / n);
            // An RMS of 0.05 becomes 0.05 × 14 = 0.7; anything above about 0.0714 clamps to 1.
            levels[bar] = (float)Math.Clamp(rms * LevelSensitivity, 0d, 1d);
        }
    }
}
