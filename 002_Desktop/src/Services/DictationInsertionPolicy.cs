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

/// <summary>
/// Результат попытки вставки с учётом верификации. <see cref="SuccessUnconfirmed"/>
/// означает, что вставка выполнена, но подтвердить её не удалось.
/// </summary>
public enum DictationPasteOutcome
{
    SuccessConfirmed,
    SuccessUnconfirmed,
    Failed,
    BlockedByPolicy,
}
