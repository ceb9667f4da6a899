namespace Desktop.Helpers;

/// <summary>
/// Тексты пост-диктовки, когда исчерпан лимит ИИ.
/// </summary>
public static class TokenLimitMessages
{
    /// <summary>
    /// This is fixed text with no placeholders, shown exactly as written.
    /// </summary>
    public const string Body =
        "Лимит ИИ исчерпан, чистка речи выключена. Словарь продолжает работать.";
}
