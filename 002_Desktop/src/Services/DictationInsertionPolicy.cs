namespace Desktop.Services;

/// <summary>
/// Решение о вставке: разрешить ли диктовку в текущий target.
/// </summary>
public enum DictationInsertVerdict
{
    /// <summary>
    /// Allowed is value 0, so a default verdict permits insertion.
    /// </summary>
    Allowed,
    BlockedByPolicy,
}
