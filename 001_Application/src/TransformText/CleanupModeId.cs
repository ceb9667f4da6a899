namespace Application.TransformText;

/// <summary>
/// Cleanup instruction mode for text transformation.
/// </summary>
public enum CleanupModeId
{
    /// <summary>
    /// None is zero, so an unset value means no cleanup instructions.
    /// </summary>
    None = 0,
    Light = 1,
}
