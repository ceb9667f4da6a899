// Stand-in for NAudio.Wasapi's Core Audio endpoints (NAudio.CoreAudioApi.MMDeviceEnumerator,
// MMDevice, AudioEndpointVolume, DataFlow, Role), which need Windows. There is one capture
// endpoint, the WAV file that the desktop setting AudioStub:MicrophoneWav names (a relative path
// is taken from the program's folder), and one render endpoint whose mute state lives as long as
// the process, as the system mixer's would.
using Desktop.Config;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All,
}

public enum Role
{
    Console,
    Multimedia,
    Communications,
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        if (dataFlow == DataFlow.Render)
        {
            return new MMDevice("Динамики (заглушка)", null, null);
        }

        var setting = DesktopAppConfiguration.Instance["AudioStub:MicrophoneWav"];
        if (string.IsNullOrWhiteSpace(setting))
        {
            throw new InvalidOperationException("Микрофон не найден: не задан WAV-файл AudioStub:MicrophoneWav.");
        }

        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, setting));
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("Микрофон не найден: нет файла " + path + ".");
        }

        using var reader = new WaveFileReader(path);
        var data = new byte[reader.Length];
        var read = reader.Read(data, 0, data.Length);
        Array.Resize(ref data, read);
        return new MMDevice("Микрофон-файл (" + Path.GetFileName(path) + ")", reader.WaveFormat, data);
    }

    public void Dispose()
    {
    }
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string friendlyName, WaveFormat? captureFormat, byte[]? captureData)
    {
        FriendlyName = friendlyName;
        CaptureFormat = captureFormat;
        CaptureData = captureData;
    }

    public string FriendlyName { get; }

    public AudioEndpointVolume AudioEndpointVolume { get; } = new();

    internal WaveFormat? CaptureFormat { get; }

    internal byte[]? CaptureData { get; }

    public void Dispose()
    {
    }
}

public sealed class AudioEndpointVolume
{
    private static volatile bool s_mute;

    public bool Mute
    {
        get => s_mute;
        set => s_mute = value;
    }
}
