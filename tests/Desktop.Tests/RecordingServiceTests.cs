/*
 * Tests the recording service with a microphone that reads a WAV path set in the shared
 * configuration, so each run hears a known tone or silence. A test writes the file, starts
 * recording, sleeps for the take length and stops. It then checks the stop reason and, for a good
 * take, the format and length of the returned audio. Dispose deletes the file.
 */
using Desktop.Config;
using Desktop.Services;
using NAudio.Wave;
using Xunit;

namespace Desktop.Tests;

/// <summary>Records through the stand-in microphone, which plays a WAV written by the test.</summary>
public sealed class RecordingServiceTests : IDisposable
{
    private readonly string _wavPath = Path.Combine(Path.GetTempPath(), "mic-" + Guid.NewGuid().ToString("N") + ".wav");

    /// <summary>A 440 Hz tone in 48 kHz stereo, the kind of format a device delivers.</summary>
    internal static void WriteTone(string path, double amplitude, double seconds)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(48000, 16, 2));
        // Writes 48000 × seconds frames, each sample twice for the left and right channels; at
        // amplitude 0 every sample is 0, which gives silence.
        for (var i = 0; i < (int)(48000 * seconds); i++)
        {
            // Samples are rounded to 16-bit first, then scaled back to floats in −1..1 for
            // WriteSample.
            var sample = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / 48000));
            writer.WriteSample(sample / 32768f);
            writer.WriteSample(sample / 32768f);
        }
    }

    [Theory]
    [InlineData(0.3, 800, RecordingStopReason.Ok)]
    [InlineData(0.0, 800, RecordingStopReason.NoSpeech)]
    [InlineData(0.3, 60, RecordingStopReason.TooShort)]
    public void Stop_ReportsReason_AndOkTakeIs16kMonoWav(double amplitude, int recordMs, RecordingStopReason expected)
    {
        WriteTone(_wavPath, amplitude, 1);
        DesktopAppConfiguration.Instance["AudioStub:MicrophoneWav"] = _wavPath;
        using var recording = new RecordingService(new SynchronizationContext());

        recording.StartRecording();
        Assert.True(recording.IsRecording, recording.LastStartError);
        Thread.Sleep(recordMs);
        var wav = recording.StopRecording();

        Assert.Equal(expected, recording.LastStopReason);
        if (expected != RecordingStopReason.Ok)
        {
            Assert.Null(wav);
            return;
        }

        using var reader = new WaveFileReader(new MemoryStream(wav!));
        Assert.Equal(new WaveFormat(16000, 16, 1), reader.WaveFormat);
        // The range allows for timing slack from Sleep: for 800 ms the length must lie between 560
        // and 1140 ms.
        Assert.InRange(reader.TotalTime.TotalMilliseconds, recordMs * 0.7, recordMs * 1.3 + 100);
    }

    [Fact]
    public void Start_WithoutMicrophone_Fails()
    {
        // The path is set but no file was written here, so starting must fail with an error
        // message. Stopping then returns null with reason Failed.
        DesktopAppConfiguration.Instance["AudioStub:MicrophoneWav"] = _wavPath;
        using var recording = new RecordingService(new SynchronizationContext());

        recording.StartRecording();

        Assert.False(recording.IsRecording);
        Assert.NotNull(recording.LastStartError);
        Assert.Null(recording.StopRecording());
        Assert.Equal(RecordingStopReason.Failed, recording.LastStopReason);
    }

    public void Dispose() => File.Delete(_wavPath);
}
