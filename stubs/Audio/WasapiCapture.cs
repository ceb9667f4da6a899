// Stand-in for NAudio.Wasapi's WASAPI capture (NAudio.CoreAudioApi.WasapiCapture), which needs the
// Windows Core Audio API. The capture device is a WAV file (see MMDevice): it is played as the
// microphone in real time, one buffer every audioBufferMillisecondsLength, and once the file has
// ended the device goes on delivering silence, as a live microphone would.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public sealed class WasapiCapture : IDisposable
{
    private readonly MMDevice _device;
    private readonly int _bufferMilliseconds;
    private readonly ManualResetEventSlim _stop = new(false);
    private Thread? _thread;

    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        _device = captureDevice;
        _bufferMilliseconds = Math.Max(10, audioBufferMillisecondsLength);
        WaveFormat = captureDevice.CaptureFormat
            ?? throw new InvalidOperationException("Устройство " + captureDevice.FriendlyName + " не записывает звук.");
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public static MMDevice GetDefaultCaptureDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
    }

    public void StartRecording()
    {
        if (_thread is not null)
        {
            throw new InvalidOperationException("Запись уже идёт.");
        }

        _stop.Reset();
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Stand-in microphone" };
        _thread.Start();
    }

    /// <summary>Returns at once; RecordingStopped follows from the capture thread.</summary>
    public void StopRecording() => _stop.Set();

    public void Dispose()
    {
        _stop.Set();
        if (_thread is not null && _thread != Thread.CurrentThread)
        {
            _thread.Join(1000);
        }
    }

    private void CaptureLoop()
    {
        Exception? error = null;
        try
        {
            var format = WaveFormat;
            var pcm = _device.CaptureData!;
            var blockAlign = format.BlockAlign;
            var silence = (byte)(format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 8 ? 128 : 0);
            var buffer = new byte[Math.Max(blockAlign, format.AverageBytesPerSecond * _bufferMilliseconds / 1000 / blockAlign * blockAlign)];
            var clock = Stopwatch.StartNew();
            long delivered = 0;
            while (!_stop.Wait(_bufferMilliseconds))
            {
                // Everything due by the wall clock is handed on, so the stream keeps real time
                // even when a wait overshoots.
                var due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) / blockAlign * blockAlign;
                while (delivered < due && !_stop.IsSet)
                {
                    var count = (int)Math.Min(buffer.Length, due - delivered);
                    var fromFile = (int)Math.Max(0, Math.Min(count, pcm.Length - delivered));
                    if (fromFile > 0)
                    {
                        Buffer.BlockCopy(pcm, (int)delivered, buffer, 0, fromFile);
                    }

                    for (var i = fromFile; i < count; i++)
                    {
                        buffer[i] = silence;
                    }

                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
                    delivered += count;
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
