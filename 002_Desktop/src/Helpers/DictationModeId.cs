namespace Desktop.Helpers;

/// <summary>
/// Режим диктовки.
/// </summary>
public enum DictationModeId
{
    /// <summary>
    /// Quick is value 0, the default for an unset mode.
    /// </summary>
    Quick,
    Literate,
    Translate,
}
