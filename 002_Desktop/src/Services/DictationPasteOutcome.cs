namespace Desktop.Services;

/// <summary>
/// Итог попытки вставить распознанный текст.
/// </summary>
public enum DictationPasteOutcome
{
    /// <summary>Отправлено и подтверждено сравнением поля до/после.</summary>
    SuccessConfirmed,
    /// <summary>Отправлено, но вставку в поле не классического Edit проверить нельзя.</summary>
    SuccessUnconfirmed,
    /// <summary>Не отправлено или не вставилось.</summary>
    Failed,
    /// <summary>Полный fallback: окна для вставки нет, это наше окно или поверхность без вставки.</summary>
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
