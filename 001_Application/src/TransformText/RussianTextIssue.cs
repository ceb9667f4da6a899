namespace Application.TransformText;

/// <summary>
/// None is zero, so an unset value means no translation.
/// </summary>
public enum TranslationTargetId
{
    None = 0,
    English = 1,
}

/// <summary>
/// Classifies Cyrillic text with Latin intrusions; None means the text needs no correction.
/// </summary>
public enum RussianTextIssue
{
    /// <summary>Text looks like Russian — no correction needed.</summary>
    None,

    /// <summary>Contains non-Russian letters mixed with Cyrillic (e.g. "некоторые changes", "окна apps").</summary>
    NonRussianLetters,

    /// <summary>Most Latin words are clipped/mangled (e.g. "2fцемpt", "Сегодняrs").</summary>
    NonRussianWords,
}
