namespace Application.TranscribeAudio;

/// <summary>
/// Seconds and CostRub come straight from the speech recognition client.
/// </summary>
public sealed record TranscribeAudioResult(
    string Text,
    double Seconds,
    decimal CostRub,
    /// Время распознавания на сервере, мс.
    int TranscribeMs,
    bool LanguageSuspect = false);
