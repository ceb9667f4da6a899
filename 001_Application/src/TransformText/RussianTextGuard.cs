/*
 * Judges whether dictated text looks non-Russian. URLs and email-like spans are first blanked out.
 * Any letter-or-digit token containing one of the listed letters, in any case, returns
 * NonRussianLetters at once. Otherwise distinct listed words are collected, and two or more give
 * NonRussianWords. IsSuspect is true for any result other than None.
 */
using System.Text.RegularExpressions;

namespace Application.TransformText;

public static class RussianTextGuard
{
    private const string NonRussianLetters = "іїєґў";

    private static readonly HashSet<string> NonRussianWords = new(StringComparer.Ordinal)
    {
        "що",
        "це",
        "нема",
        "тобто",
        "дякую",
        "зараз",
        "хвилина",
        "хвилини",
        "хвилин",
        "хвилину",
        "што",
        "гэта",
        "няма",
        "дзякуй",
        "калі",
        "ласка",
        "будь",
        "патрэбны",
        "патрэбна",
        "патрэбнае",
        "патрэбныя",
    };

    /// <summary>
    /// Matched spans are replaced with a space, so the words on either side stay separate tokens.
    /// </summary>
    private static readonly Regex ProtectedSpanRegex = new(
        @"(?:https?://|www\.)\S+|\S+@\S+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex TokenRegex = new(
        @"[\p{L}\p{N}]+",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static bool IsSuspect(string text)
        => FindIssue(text) != RussianTextIssue.None;

    public static RussianTextIssue FindIssue(string text)
    {
        // Blank text yields no tokens and therefore None.
        var sanitized = string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : ProtectedSpanRegex.Replace(text, " ");
        var foreignWords = new HashSet<string>(StringComparer.Ordinal);

        foreach (Match match in TokenRegex.Matches(sanitized))
        {
            var word = match.Value;
            if (word.Any(ch => NonRussianLetters.Contains(char.ToLowerInvariant(ch))))
                return RussianTextIssue.NonRussianLetters;

            var normalized = word.ToLowerInvariant();
            if (NonRussianWords.Contains(normalized))
                foreignWords.Add(normalized);
        }

        // Distinct words are counted, so "що що" gives None, while "що це" gives NonRussianWords.
        return foreignWords.Count >= 2
            ? RussianTextIssue.NonRussianWords
            : RussianTextIssue.None;
    }
}
