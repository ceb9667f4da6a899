namespace Desktop.Services;

/// <summary>
/// Итог попытки вставить распознанный текст.
/// </summary>
public enum DictationPasteOutcome
{
    /// <summary>Отправлено и подтверждено сравнением foreground до/после.</summary>
    SuccessConfirmed,
    /// <summary>Отправлено, но по сигналу фокуса подтверждения нет.</summary>
    SuccessUnconfirmed,
    /// <summary>Не отправлено или не вставилось.</summary>
    Failed,
    /// <summary>Полный fallback: вставка запрещена настройками или целевым процессом.</summary>
    BlockedByPolicy,
}

/// <summary>
/// Only Failed and BlockedByPolicy show the popup with the text; an unconfirmed success counts as
/// pasted, so it does not show it.
/// </summary>
internal static class DictationPasteOutcomeExtensions
{
    /// <summary>#3629: готовник нужен, только если текст не вставился или вставка запрещена.</summary>
    public static bool ShouldShowFallback(this DictationPasteOutcome outcome)
        => outcome is DictationPasteOutcome.Failed or DictationPasteOutcome.BlockedByPolicy;
}
