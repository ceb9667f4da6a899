// Stand-in for NAudio.Wasapi's MediaFoundationResampler, which needs Windows Media Foundation. It
// hands on to NAudio.Core's WDL resampler: the source is read as samples, stereo is mixed down
// when the output is mono, the rate is converted and the result is written as 16-bit PCM, the one
// output format the desktop asks for.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public sealed class MediaFoundationResampler : IWaveProvider, IDisposable
{
    private readonly IWaveProvider _output;

    public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
    {
        if (outputFormat.Encoding != WaveFormatEncoding.Pcm || outputFormat.BitsPerSample != 16)
        {
            throw new NotSupportedException("Поддерживается только вывод 16-bit PCM.");
        }

        var samples = sourceProvider.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2 && outputFormat.Channels == 1)
        {
            samples = new StereoToMonoSampleProvider(samples);
        }
        else if (samples.WaveFormat.Channels != outputFormat.Channels)
        {
            throw new NotSupportedException("Нельзя перевести " + samples.WaveFormat.Channels + " канала в " + outputFormat.Channels + ".");
        }

        if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
        {
            samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
        }

        _output = new SampleToWaveProvider16(samples);
        WaveFormat = outputFormat;
    }

    /// <summary>Kept for the callers; the WDL resampler has one quality.</summary>
    public int ResamplerQuality { get; set; }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);

    public void Dispose()
    {
    }
}
