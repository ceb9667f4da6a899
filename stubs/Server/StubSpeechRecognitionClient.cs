// Stand-in for the cloud speech recognizer. No speech model can be had here: the transcript is
// the text of the file that SpeechStub:TranscriptFile names, silent audio gives empty text, the
// length comes from the WAV header and the price from SpeechStub:RubPerSecond.
using Application.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Stubs.Server;

public sealed class StubSpeechRecognitionClient(IConfiguration configuration, IHostEnvironment environment) : ISpeechRecognitionClient
{
    /// <summary>Peaks below this share of full scale count as silence.</summary>
    private const double SilenceThreshold = 0.01;

    public async Task<SpeechRecognitionResult> TranscribeAsync(
        byte[] audio,
        string fileName,
        IReadOnlyList<string>? terms = null,
        CancellationToken cancellationToken = default)
    {
        var wav = WavInfo.Parse(audio);
        var seconds = wav.ByteRate > 0 ? (double)wav.DataLength / wav.ByteRate : 0;
        var rate = configuration.GetValue("SpeechStub:RubPerSecond", 0m);
        var cost = Math.Round((decimal)seconds * rate, 4);
        if (wav.IsSilent(SilenceThreshold))
        {
            return new SpeechRecognitionResult(string.Empty, seconds, cost);
        }

        var path = Path.GetFullPath(
            configuration["SpeechStub:TranscriptFile"] ?? "transcript.txt",
            environment.ContentRootPath);
        var text = (await File.ReadAllTextAsync(path, cancellationToken)).Trim();
        return new SpeechRecognitionResult(text, seconds, cost);
    }

    /// <summary>The "fmt " and "data" chunks of a RIFF/WAVE file.</summary>
    private sealed record WavInfo(int BitsPerSample, int ByteRate, byte[] Audio, int DataOffset, int DataLength)
    {
        public static WavInfo Parse(byte[] audio)
        {
            if (audio.Length < 12 || ReadTag(audio, 0) != "RIFF" || ReadTag(audio, 8) != "WAVE")
                throw new ArgumentException("Ожидается WAV-файл.", nameof(audio));

            int bits = 0, byteRate = 0;
            var offset = 12;
            while (offset + 8 <= audio.Length)
            {
                var tag = ReadTag(audio, offset);
                var size = BitConverter.ToInt32(audio, offset + 4);
                var body = offset + 8;
                if (tag == "fmt " && size >= 16)
                {
                    byteRate = BitConverter.ToInt32(audio, body + 8);
                    bits = BitConverter.ToInt16(audio, body + 14);
                }
                else if (tag == "data")
                {
                    return new WavInfo(bits, byteRate, audio, body, Math.Clamp(size, 0, audio.Length - body));
                }

                // Chunks are padded to an even length.
                offset = body + size + (size & 1);
            }

            throw new ArgumentException("В WAV-файле нет звука.", nameof(audio));
        }

        /// <summary>8- and 16-bit PCM are measured; other sample formats never count as silent.</summary>
        public bool IsSilent(double threshold)
        {
            var peak = 0.0;
            if (BitsPerSample == 16)
            {
                for (var i = DataOffset; i + 1 < DataOffset + DataLength; i += 2)
                    peak = Math.Max(peak, Math.Abs((double)BitConverter.ToInt16(Audio, i)) / 32768);
            }
            else if (BitsPerSample == 8)
            {
                for (var i = DataOffset; i < DataOffset + DataLength; i++)
                    peak = Math.Max(peak, Math.Abs(Audio[i] - 128) / 128.0);
            }
            else
            {
                return false;
            }

            return peak < threshold;
        }

        private static string ReadTag(byte[] data, int offset) =>
            System.Text.Encoding.ASCII.GetString(data, offset, 4);
    }
}
