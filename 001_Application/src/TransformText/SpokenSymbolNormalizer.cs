using System.Text;
using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Заменяет слова «дефис», «тире» и «дробь» на знаки «-», « - » и «/»,
/// когда окружение указывает на символ, а не на обычное слово.
/// </summary>
public static class SpokenSymbolNormalizer
{
    private const string Hyphen = "-";
    private const string DashWithSpaces = " - ";
    private const string Slash = "/";
    private const string HyphenWord = "дефис";
    private const string DashWord = "тире";
    private const string FractionWord = "дробь";
    private const int MarkerLookback = 25;

    private static readonly Regex TokenRegex = new("[\\p{L}\\p{N}]+", RegexOptions.Compiled);

    /// <summary>
    /// Обороты, после которых слово знака говорится как обычное слово.
    /// </summary>
    private static readonly Regex MarkerRegex = new(
        @"\b(слово|слова|слове|слову|словом|словами|буквально|напиши|напишу|пишется|называется"
        + @"|название|термин|кавычки|кавычках)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly char[] SeparatorChars =
        [' ', '\t', '\u00A0', ',', ';', ':', '-'];

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "и", "или", "а", "но", "да", "же", "ли", "не", "ни",
        "в", "во", "о", "об", "обо", "про", "на", "для", "с", "со", "к", "ко", "по",
        "от", "до", "из", "за", "над", "под", "при", "у", "это", "как", "что", "чем", "то", "так",
    };

    /// <summary>
    /// Слова перед «дробь», при которых она остаётся обычным словом:
    /// «десятичная дробь», «барабанная дробь».
    /// </summary>
    private static readonly HashSet<string> FractionModifiers = new(StringComparer.Ordinal)
    {
        "барабанная", "барабанный", "барабанной", "барабанную",
        "десятичная", "десятичной", "десятичную",
        "обыкновенная", "обыкновенной", "обыкновенную",
        "смешанная", "смешанной", "смешанную",
        "простая", "простой", "простые",
        "мелкая", "мелкой",
        "крупная", "крупной",
        "охотничья", "охотничьей",
        "свинцовая", "картечь",
    };

    /// <returns>Обработанный текст и развёрнутые правки.</returns>
    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (text, []);
        }

        var matches = TokenRegex.Matches(text);
        if (matches.Count < 3)
        {
            return (text, []);
        }

        var replacements = new List<TextReplacement>();
        var builder = new StringBuilder(text.Length);
        var copied = 0;

        // The first and last tokens are skipped because each candidate needs a neighbour on both
        // sides.
        for (var index = 1; index < matches.Count - 1; index++)
        {
            var symbol = SymbolFor(matches[index].Value);
            if (symbol is null)
            {
                continue;
            }

            var before = matches[index - 1];
            var token = matches[index];
            var after = matches[index + 1];

            var beforeEnd = before.Index + before.Length;
            var tokenEnd = token.Index + token.Length;

            // Only plain separators may sit between the tokens; any other character, such as a
            // quote or a period, leaves the word as it is, and so does a left neighbour that an
            // earlier replacement already took.
            if (!IsSeparatorGap(text, beforeEnd, token.Index)
                || !IsSeparatorGap(text, tokenEnd, after.Index)
                || beforeEnd < copied
                || IsEscaped(text, token.Index)
                || IsProseAboutSigns(matches[index].Value, before.Value, after.Value)
                || FractionModifiers.Contains(before.Value.ToLowerInvariant()))
            {
                continue;
            }

            // The gap on both sides is dropped along with the word, so "А дефис Б" becomes "А-Б"
            // and "тире" brings its own spaces.
            builder.Append(text, copied, beforeEnd - copied);
            builder.Append(symbol);
            // Resuming at the next token's start means that token is copied in a later pass, so a
            // chain like "а дефис б дефис в" still works.
            copied = after.Index;

            // The recorded source fragment covers both gaps and the word, exactly the span that
            // was replaced.
            replacements.Add(new TextReplacement(text[beforeEnd..after.Index], symbol));
        }

        // With nothing replaced, the original string instance is returned and the builder output
        // is thrown away.
        if (replacements.Count == 0)
        {
            return (text, []);
        }

        builder.Append(text, copied, text.Length - copied);
        return (builder.ToString(), replacements);
    }

    private static string? SymbolFor(string word) => word.ToLowerInvariant() switch
    {
        HyphenWord => Hyphen,
        DashWord => DashWithSpaces,
        FractionWord => Slash,
        _ => null,
    };

    /// <summary>Между словами только пробелы и знаки препинания.</summary>
    private static bool IsSeparatorGap(string text, int start, int end)
    {
        // Adjacent tokens with no characters between them are not a separator gap.
        if (end <= start)
        {
            return false;
        }

        for (var index = start; index < end; index++)
        {
            if (Array.IndexOf(SeparatorChars, text[index]) < 0)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsEscaped(string text, int wordStart)
    {
        // Only the 25 characters before the word are searched, so a marker earlier in a long
        // sentence does not block the replacement.
        var from = Math.Max(0, wordStart - MarkerLookback);
        return MarkerRegex.IsMatch(text.Substring(from, wordStart - from));
    }

    /// <summary>
    /// Слово знака рядом со служебным словом считается обычным текстом; исключение —
    /// «дробь» между «и» и «или».
    /// </summary>
    private static bool IsProseAboutSigns(string word, string left, string right)
    {
        var leftLower = left.ToLowerInvariant();
        var rightLower = right.ToLowerInvariant();

        // "и дробь или" is treated as a symbol even though both neighbours are stop words.
        if (word.Equals(FractionWord, StringComparison.OrdinalIgnoreCase)
            && leftLower == "и" && rightLower == "или")
        {
            return false;
        }

        return StopWords.Contains(leftLower) || StopWords.Contains(rightLower);
    }
}
