// Stand-in for the GigaAM v3 inference engine, which cannot be had here (no model, no ONNX
// runtime for it). It follows the server's stand-in recognizer: silent audio gives empty text,
// any other audio gives the transcript held by the text file that the desktop setting
// SpeechStub:TranscriptFile names (a relative path is taken from the program's folder).
using Desktop.Config;

namespace Stubs.Speech;

public sealed class SpeechRecognizerEngine : IDisposable
{
    /// <summary>Peaks below this share of full scale count as silence.</summary>
    private const float SilenceThreshold = 0.01f;

    public SpeechRecognizerEngine(string modelPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("Нет файла модели.", modelPath);
        }
    }

    public string Recognize(float[] samples, int sampleRate)
    {
        var peak = 0f;
        foreach (var sample in samples)
        {
            peak = Math.Max(peak, Math.Abs(sample));
        }

        if (peak < SilenceThreshold)
        {
            return string.Empty;
        }

        var setting = DesktopAppConfiguration.Instance["SpeechStub:TranscriptFile"] ?? "transcript.txt";
        return File.ReadAllText(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, setting))).Trim();
    }

    public void Dispose()
    {
    }
}
