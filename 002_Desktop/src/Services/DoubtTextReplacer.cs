using System.Text;
using System.Text.RegularExpressions;

namespace Desktop.Services;

/// <summary>Текст с выбранными заменами и места сомнений в нём.</summary>
public sealed record DoubtTextBuild(string Text, IReadOnlyList<DoubtTextSpan> Spans);

/// <summary>
/// Собирает текст окна сомнений: каждое сомнение находит своё вхождение (Occurrence, по границам
/// слов, без учёта регистра, как проверяет сервер) в исходном тексте и ставит туда выбранный
/// вариант. Выбор, равный исходному слову, оставляет текст как был.
/// </summary>
public static class DoubtTextReplacer
{
    public static DoubtTextBuild Build(string sourceText, IReadOnlyList<DoubtReplacement> replacements)
    {
        var places = new List<(int Start, int Length, int DoubtIndex)>();
        for (var i = 0; i < replacements.Count; i++)
        {
            var doubt = replacements[i].Doubt;
            if (string.IsNullOrEmpty(doubt.Source))
                continue;

            var pattern = $@"(?<![\p{{L}}\p{{N}}_]){Regex.Escape(doubt.Source)}(?![\p{{L}}\p{{N}}_])";
            var matches = Regex.Matches(sourceText, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            var occurrence = Math.Max(1, doubt.Occurrence);
            if (matches.Count >= occurrence)
                places.Add((matches[occurrence - 1].Index, matches[occurrence - 1].Length, i));
        }

        var text = new StringBuilder(sourceText.Length);
        var spans = new List<DoubtTextSpan>(places.Count);
        var position = 0;
        foreach (var place in places.OrderBy(place => place.Start))
        {
            // A doubt that overlaps one already placed has no place of its own.
            if (place.Start < position)
                continue;

            text.Append(sourceText, position, place.Start - position);
            var original = sourceText.Substring(place.Start, place.Length);
            var replacement = replacements[place.DoubtIndex];
            var chosen = string.Equals(replacement.Replacement, replacement.Doubt.Source, StringComparison.Ordinal)
                ? original
                : MatchFirstLetterCase(original, replacement.Replacement);
            spans.Add(new DoubtTextSpan(text.Length, chosen.Length, place.DoubtIndex));
            text.Append(chosen);
            position = place.Start + place.Length;
        }

        text.Append(sourceText, position, sourceText.Length - position);
        return new DoubtTextBuild(text.ToString(), spans);
    }

    /// <summary>A word that opened with a capital (say, a sentence start) keeps it.</summary>
    private static string MatchFirstLetterCase(string original, string replacement) =>
        replacement.Length > 0 && char.IsUpper(original[0]) && char.IsLower(replacement[0])
            ? char.ToUpper(replacement[0]) + replacement[1..]
            : replacement;
}
