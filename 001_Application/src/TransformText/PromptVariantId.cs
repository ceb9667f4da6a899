namespace Application.TransformText;

/// <summary>
/// Prompt variant used for text transformation; <see cref="Full"/> is the default.
/// </summary>
public enum PromptVariantId
{
    /// <summary>
    /// Full is zero, so an unset value selects the default prompt.
    /// </summary>
    Full = 0,
    Lean = 1,
}
