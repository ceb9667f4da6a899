namespace Application.TranscribeAudio;

/// <summary>
/// Seconds and CostRub come straight from the speech recognition client.
/// </summary>
/// <param name="TranscribeMs">Время распознавания на сервере, мс.</param>
public sealed record TranscribeAudioResult(
    string Text,
    double Seconds,
    decimal CostRub,
    int TranscribeMs,
    bool LanguageSuspect = false);
