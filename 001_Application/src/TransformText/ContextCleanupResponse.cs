namespace Application.TransformText;

/// <summary>
/// One word the model suggests replacing with a same-sounding word from the context.
/// </summary>
public sealed record ContextCleanupCandidate(string Source, string Replacement);

/// <summary>
/// The context cleanup reply: {"text":"...","candidate":{"source","replacement"}|null,"doubts":[...]}.
/// </summary>
public sealed record ContextCleanupResponse(
    string Text,
    ContextCleanupCandidate? Candidate = null,
    IReadOnlyList<CleanupDoubt>? Doubts = null);
