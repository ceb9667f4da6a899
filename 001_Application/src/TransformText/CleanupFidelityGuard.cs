using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Последняя проверка чистки без модели: ответ должен остаться той же диктовкой. Если модель
/// ответила на диктовку, пересказала её или потеряла большую часть слов, берётся исходный текст.
/// Принятый текст доводится по правилам формы из промпта: без тегов, обёрточных кавычек, длинного
/// тире и лишних пробелов, с заглавной буквы.
/// </summary>
public static class CleanupFidelityGuard
{
    /// <summary>
    /// Below four checked words a short reply cannot be told from a good cleanup, so it is kept.
    /// </summary>
    private const int MinCheckedWords = 4;

    private static readonly Regex TokenRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    private static readonly Regex SourceTagRegex = new(@"</?source>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LongDashRegex = new(@"(?<before>[ \u00A0]*)[—–](?<after>[ \u00A0]*)", RegexOptions.Compiled);

    private static readonly Regex SpaceRunRegex = new(@"[ \t\u00A0]{2,}", RegexOptions.Compiled);

    private static readonly Regex SpaceBeforeMarkRegex = new(@"[ \t\u00A0]+(?=[,.!?;:…])", RegexOptions.Compiled);

    /// <summary>
    /// Speech fillers that cleanup removes by rule 1; losing them is not a loss of content.
    /// </summary>
    private static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        "э", "ээ", "эээ", "мм", "ммм", "хм", "гм", "эм", "ну", "типа", "короче", "значит", "как", "бы",
        "принципе", "это", "самое", "то", "есть", "общем", "вот", "вообще", "собственно", "скажем",
    };

    private static readonly (char Open, char Close)[] Quotes = [('«', '»'), ('"', '"'), ('“', '”'), ('\'', '\'')];

    /// <summary>
    /// Returns the polished cleanup, or the polished source when the cleanup is not faithful to it.
    /// Called as (source, source) to polish the source alone.
    /// </summary>
    public static string PolishCleanup(string source, string completed)
    {
        var polishedSource = Polish(source, source);
        if (string.Equals(source, completed, StringComparison.Ordinal))
            return polishedSource;

        var polished = Polish(source, completed);
        return polished.Length > 0 && IsFaithful(source, polished) ? polished : polishedSource;
    }

    /// <summary>
    /// True when more than half of the letters are Cyrillic; text without letters is not Russian.
    /// </summary>
    public static bool IsMostlyRussian(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        var letters = 0;
        var cyrillic = 0;
        foreach (var character in text)
        {
            if (!char.IsLetter(character))
                continue;

            letters++;
            if (character >= '\u0400' && character <= '\u04FF')
                cyrillic++;
        }

        return cyrillic * 2 > letters;
    }

    private static string Polish(string source, string text)
    {
        var result = SourceTagRegex.Replace(text, string.Empty).Trim();
        result = StripWrappingQuotes(source.TrimStart(), result);
        // Rule 5 forbids the long dash: a spaced one becomes " - ", one inside a word or range "-".
        result = LongDashRegex.Replace(result, match =>
            match.Groups["before"].Length > 0 || match.Groups["after"].Length > 0 ? " - " : "-");
        result = SpaceRunRegex.Replace(result, " ");
        result = SpaceBeforeMarkRegex.Replace(result, string.Empty).Trim();
        return CapitalizeFirst(result);
    }

    /// <summary>
    /// Quotes around the whole reply are dropped unless the dictation itself began with one.
    /// </summary>
    private static string StripWrappingQuotes(string source, string text)
    {
        foreach (var (open, close) in Quotes)
        {
            if (text.Length >= 2 && text[0] == open && text[text.Length - 1] == close
                && (source.Length == 0 || source[0] != open)
                && text.IndexOf(close, 1) == text.Length - 1)
            {
                return text.Substring(1, text.Length - 2).Trim();
            }
        }

        return text;
    }

    /// <summary>
    /// Words are compared by consonant skeleton, so endings, ё, and a Latin spelling of a Russian
    /// sounding word still match: "докер" and "Docker". More than half of the checked words made
    /// up, more than half of the dictated words lost, or a Russian dictation answered in another
    /// script means the reply is not this dictation.
    /// Fillers, numerals (they become digits) and one-sound words are not checked.
    /// </summary>
    private static bool IsFaithful(string source, string completed)
    {
        var sourceSkeletons = CheckedSkeletons(source, skipFillers: true);
        var completedSkeletons = CheckedSkeletons(completed, skipFillers: false);

        // Cleanup never translates: a Russian dictation that comes back in another script is lost.
        if (completedSkeletons.Count >= MinCheckedWords && IsMostlyRussian(source) && !IsMostlyRussian(completed))
            return false;

        var invented = completedSkeletons.Count(word => !sourceSkeletons.Any(other => TermSound.IsGuardMatch(other, word)));
        if (completedSkeletons.Count >= MinCheckedWords && invented * 2 > completedSkeletons.Count)
            return false;

        var lost = sourceSkeletons.Count(word => !completedSkeletons.Any(other => TermSound.IsGuardMatch(other, word)));
        return !(sourceSkeletons.Count >= MinCheckedWords && lost * 2 > sourceSkeletons.Count);
    }

    private static List<string> CheckedSkeletons(string text, bool skipFillers)
    {
        var skeletons = new List<string>();
        foreach (Match match in TokenRegex.Matches(text))
        {
            var word = match.Value.ToLowerInvariant().Replace('ё', 'е');
            if (char.IsDigit(word[0])
                || (skipFillers && Fillers.Contains(word))
                || SpokenNumberNormalizer.TrySingleValueLemma(word, out _))
            {
                continue;
            }

            var skeleton = TermSound.Skeleton(word);
            if (skeleton.Length >= 2)
                skeletons.Add(skeleton);
        }

        return skeletons;
    }

    /// <summary>
    /// Only a lowercase Russian first letter is raised, as in LeadingFillerCutter.
    /// </summary>
    private static string CapitalizeFirst(string text)
    {
        if (text.Length == 0 || text[0] is not (>= 'а' and <= 'я' or 'ё'))
            return text;

        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
