namespace Application.TransformText;

/// <summary>
/// Diagnostic status of the focused-input context candidate sent with a request.
/// </summary>
public enum ContextCandidateStatus
{
    /// <summary>No candidate sent.</summary>
    NotOffered = 0,
    /// <summary>Would have been included as context.</summary>
    WouldApply = 1,
    /// <summary>Candidate present but rejected.</summary>
    Rejected = 2,
}
