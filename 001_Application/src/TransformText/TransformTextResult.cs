/*
 * Result of a text transform: final text plus optional quota percent, context decision and doubts.
 */
namespace Application.TransformText;

public record TransformTextResult(
    string Text,
    int? RemainingPercent = null,
    string? ContextCandidateDecision = null,
    IReadOnlyList<CleanupDoubt>? Doubts = null);
