/*
 * Normalizes the end of a dictated text and returns it with the replacements made. If the last
 * token is the spoken word for a period, in any case, everything from the end of the previous
 * token through that word becomes ".". Otherwise a single final period is removed, but only from a
 * single-line text that has no other sentence mark and does not end with an abbreviation dot.
 * Trailing whitespace of the input is preserved in both rewrites.
 */
using System.Text.RegularExpressions;

namespace Application.TransformText;

public static class FinalPeriodNormalizer
{
    private const string Period = ".";
    private const char PeriodChar = '.';
    private const string PointWord = "точка";

    private static readonly Regex TokenRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    private static readonly HashSet<string> Abbreviations = new(StringComparer.Ordinal)
    {
        "руб",
        "коп",
        "др",
        "стр",
        "см",
        "рис",
        "табл",
        "г",
        "ул",
        "д",
        "кв",
        "обл",
        "пр",
        "им",
        "п",
        "ч",
        "тыс",
        "млн",
        "млрд",
        "т.д",
        "т.п",
        "т.е",
        "н.э",
    };

    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
            return (text, Array.Empty<TextReplacement>());

        // Trailing whitespace is set aside here and appended again after the rewrite.
        var body = text.TrimEnd();
        if (body.Length == 0)
            return (text, Array.Empty<TextReplacement>());

        var tokens = TokenRegex.Matches(body);
        if (tokens.Count > 0 && IsPointWord(tokens[^1].Value))
        {
            // Replacing from the end of the previous token also removes the separators before the
            // word, so "привет, точка" becomes "привет.". With no previous token, the whole body
            // becomes ".".
            var wordStart = tokens.Count > 1
                ? tokens[^2].Index + tokens[^2].Length
                : 0;
            var trailing = text[body.Length..];

            var replaced = body[..wordStart] + Period + trailing;
            return (replaced, new[] { new TextReplacement(body[wordStart..], Period) });
        }

        // Any of these conditions keeps the period, because the text then reads as more than one
        // sentence or the dot belongs to a word.
        if (body.Contains('\n') || body.Contains('\r')
            || body[^1] != PeriodChar
            || HasInnerSentenceMark(body)
            || IsAbbreviationDot(body, body.Length - 1))
        {
            return (text, Array.Empty<TextReplacement>());
        }

        // Without letter or digit tokens, the last "word" is just the final period, and it is
        // replaced by an empty string.
        var lastTokenStart = tokens.Count > 0 ? tokens[^1].Index : body.Length - 1;
        // Drops only the final period of the body and reattaches the original trailing whitespace.
        var punctuated = body[..^1] + text[body.Length..];
        var lastWord = body[lastTokenStart..];
        var replacedWord = body[lastTokenStart..^1];

        return (punctuated, new[] { new TextReplacement(lastWord, replacedWord) });
    }

    private static bool HasInnerSentenceMark(string text)
    {
        // The last character is the final period being judged, so the scan stops before it.
        for (var i = 0; i < text.Length - 1; i++)
        {
            var character = text[i];
            if (character is '!' or '?' or '…')
                return true;

            // Dots inside numbers such as "3.5" and abbreviation dots do not count as sentence
            // ends.
            if (character == PeriodChar && !IsPartOfNumber(text, i) && !IsAbbreviationDot(text, i))
                return true;
        }

        return false;
    }

    private static bool IsPartOfNumber(string text, int index)
    {
        return index > 0 && index + 1 < text.Length
            && char.IsDigit(text[index - 1])
            && char.IsDigit(text[index + 1]);
    }

    /// <summary>
    /// Walks back over letters and dots to get the word before the dot. For "т.д." at index 3, this
    /// gives "т.д", which is listed. Any single letter counts, so initials qualify. A dot after a
    /// digit or a space gives an empty word and is not an abbreviation.
    /// </summary>
    private static bool IsAbbreviationDot(string text, int index)
    {
        var start = index;
        while (start > 0 && (char.IsLetter(text[start - 1]) || text[start - 1] == PeriodChar))
            start--;

        var word = text[start..index];
        return word.Length == 1 || Abbreviations.Contains(word.ToLowerInvariant());
    }

    private static bool IsPointWord(string word)
        => string.Equals(word, PointWord, StringComparison.OrdinalIgnoreCase);
}
