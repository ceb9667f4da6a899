namespace Desktop.Helpers;

/// <summary>
/// Текст пост-диктовки, когда исчерпан лимит минут распознавания на облаке:
/// звук распознан на этом компьютере.
/// </summary>
public static class AudioSecondsLimitMessages
{
    /// <summary>
    /// This is fixed text with no placeholders, shown exactly as written.
    /// </summary>
    public const string Body =
        "Лимит минут распознавания исчерпан, звук распознан на этом компьютере.";
}
