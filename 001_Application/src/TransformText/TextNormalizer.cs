/*
 * Runs the text through a fixed chain of normalization steps, each receiving the previous step's
 * accepted output, and gathers every step's replacements into one list in step order.
 */
namespace Application.TransformText;

/// <summary>
/// Детерминированная предобработка распознанного текста: шаги нормализации по порядку.
/// </summary>
public static class TextNormalizer
{
    /// <summary>
    /// Order matters, because each step sees the text left by the steps before it, so reordering
    /// changes the input of later steps.
    /// </summary>
    private static readonly Func<string, (string Text, IReadOnlyList<TextReplacement> Replacements)>[] Steps =
    [
        ScriptUnifier.Apply,
        SpokenSymbolNormalizer.Apply,
        SpokenNumberNormalizer.Apply,
        PhoneNumberFormatter.Apply,
        CurrencyTextNormalizer.Apply,
        FinalPeriodNormalizer.Apply,
    ];

    /// <summary>Возвращает нормализованный текст и все произошедшие замены по порядку шагов.</summary>
    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (text, []);
        }

        var applied = new List<TextReplacement>();
        var current = text;

        foreach (var step in Steps)
        {
            var (next, replacements) = step(current);
            // A step's returned text is kept only when it reports a replacement; otherwise its
            // output is dropped and current stays unchanged.
            if (replacements.Count != 0)
            {
                applied.AddRange(replacements);
                current = next;
            }
        }

        return (current, applied);
    }
}
