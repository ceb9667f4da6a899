/*
 * Immutable record bundling optional window, field and earlier-phrase texts for dictation.
 */
namespace Application.TransformText;

public sealed record DictationContext(
    string? ApplicationName,
    string? WindowTitle,
    IReadOnlyList<string> PreviousPhrases,
    string? FieldBefore,
    string? FieldAfter);
