using Application.TransformText;

namespace Desktop.Helpers;

/// <summary>
/// Текущий режим диктовки, его названия, порядок переключения и аргументы серверной обработки.
/// </summary>
public static class DictationModes
{
    private static readonly DictationModeId[] Order =
    [
        DictationModeId.Quick,
        DictationModeId.Literate,
        DictationModeId.Translate
    ];

    private static volatile DictationModeId _current = DictationModeId.Quick;

    public static DictationModeId Current => _current;

    public static string CurrentDisplayName => GetName(_current);

    public static void SetCurrent(DictationModeId mode) => _current = mode;

    /// <summary>Названия совпадают с пунктами меню в трее.</summary>
    public static string GetName(DictationModeId mode) => mode switch
    {
        DictationModeId.Quick => "Быстрый",
        DictationModeId.Literate => "Грамотный",
        DictationModeId.Translate => "Перевод",
        _ => mode.ToString()
    };

    /// <summary>
    /// Следующий доступный тарифу режим по кругу Быстрый → Грамотный → Перевод; Быстрый доступен
    /// всегда, поэтому круг не бывает пустым.
    /// </summary>
    public static DictationModeId GetNext(DictationModeId current, bool canTranslate, bool canLiterate)
    {
        var index = Array.IndexOf(Order, current);
        for (var step = 1; step <= Order.Length; step++)
        {
            var candidate = Order[(index + step + Order.Length) % Order.Length];
            if (IsAllowed(candidate, canTranslate, canLiterate))
            {
                return candidate;
            }
        }

        return DictationModeId.Quick;
    }

    /// <summary>
    /// Режимы, которые показывают индикатор и тост: доступные тарифу и следующий за ними
    /// закрытый (Грамотный без подписки, Перевод на тарифе без перевода), чтобы его выбор
    /// объяснил, что нужно для доступа.
    /// </summary>
    public static IReadOnlyList<DictationModeId> GetVisibleModes(bool canTranslate, bool canLiterate)
    {
        var modes = new List<DictationModeId> { DictationModeId.Quick, DictationModeId.Literate };
        if (canTranslate || canLiterate)
        {
            modes.Add(DictationModeId.Translate);
        }

        return modes;
    }

    /// <summary>
    /// Аргументы серверной обработки: Грамотный — чистка без перевода, Перевод — чистка с
    /// переводом на английский. Быстрый на сервер не уходит.
    /// </summary>
    public static (CleanupModeId CleanupMode, TranslationTargetId Translation) ToTransformArgs(DictationModeId mode) => mode switch
    {
        DictationModeId.Literate => (CleanupModeId.Light, TranslationTargetId.None),
        DictationModeId.Translate => (CleanupModeId.Light, TranslationTargetId.English),
        _ => (CleanupModeId.None, TranslationTargetId.None)
    };

    private static bool IsAllowed(DictationModeId mode, bool canTranslate, bool canLiterate) => mode switch
    {
        DictationModeId.Literate => canLiterate,
        DictationModeId.Translate => canTranslate,
        _ => true
    };
}
