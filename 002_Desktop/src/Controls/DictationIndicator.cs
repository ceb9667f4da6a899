/*
 * Identifiers for dictation options and for icons showing dictation state.
 */
namespace Desktop.Controls;

public enum DictationOptionId
{
    Cleanup,
    Translation,
    Dictionary,
}

public enum DictationStateIcon
{
    Cleanup,
    Translation,
    Cloud,
    Computer,
}
