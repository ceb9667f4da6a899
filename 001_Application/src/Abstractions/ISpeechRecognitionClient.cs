namespace Application.Abstractions;

/// <summary>
/// Audio arrives as a whole byte array, with fileName passed alongside it; terms may be null.
/// </summary>
public interface ISpeechRecognitionClient
{
    /// <param name="terms">
    /// Optional biasing vocabulary; ignored by providers that cannot use it.
    /// </param>
    Task<SpeechRecognitionResult> TranscribeAsync(
        byte[] audio,
        string fileName,
        IReadOnlyList<string>? terms = null,
        CancellationToken cancellationToken = default);
}
