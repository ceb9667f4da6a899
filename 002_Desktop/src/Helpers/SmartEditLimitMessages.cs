namespace Desktop.Helpers;

/// <summary>
/// Заранее известные тексты пост-диктовки, когда исчерпан лимит грамотных правок.
/// </summary>
public static class SmartEditLimitMessages
{
    /// <summary>
    /// This is fixed text with no placeholders, shown exactly as written.
    /// </summary>
    public const string Body =
        "Лимит грамотных правок исчерпан, чистка речи выключена. Словарь продолжает работать.";
}
