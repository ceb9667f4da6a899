using System.Text.RegularExpressions;
using Application.TransformText;

namespace Desktop.Services;

/// <summary>
/// Словарь пользователя на этом компьютере: слово текста, совпавшее со словом термина без учёта
/// регистра и «ё», получает написание термина. Распознанное другой азбукой («джира» для «Jira»)
/// заменяется по фонетическому скелету <see cref="TermSound"/>, если скелеты совпадают целиком.
/// </summary>
public static class LocalTermReplacer
{
    /// <summary>A one-sound skeleton (such as "Go") matches too many ordinary words.</summary>
    private const int MinPhoneticSkeletonLength = 2;

    private static readonly Regex Word = new(@"[\p{L}\p{N}]+(?:-[\p{L}\p{N}]+)*", RegexOptions.CultureInvariant);
    private static readonly Regex Latin = new("[A-Za-z]", RegexOptions.CultureInvariant);

    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Replace(string text, IReadOnlyList<string> terms)
    {
        var termSet = TermSound.TermSet.Build(terms);
        if (termSet is null || termSet.Terms.Count == 0 || string.IsNullOrEmpty(text))
            return (text, Array.Empty<TextReplacement>());

        var replacements = new List<TextReplacement>();
        var result = Word.Replace(text, match =>
        {
            var spelling = FindSpelling(termSet, match.Value);
            if (spelling is null || string.Equals(spelling, match.Value, StringComparison.Ordinal))
                return match.Value;

            replacements.Add(new TextReplacement(match.Value, spelling));
            return spelling;
        });

        return (result, replacements);
    }

    private static string? FindSpelling(TermSound.TermSet termSet, string word)
    {
        var normalized = TermSound.TermSet.Normalize(word);
        if (termSet.Contains(normalized))
            return termSet.Terms.FirstOrDefault(term => term.Normalized == normalized)?.Spelling;

        // Within one script a shared skeleton mostly means another word ("пять" and "Опт"), so the
        // sound match is only taken across scripts.
        var skeleton = TermSound.Skeleton(normalized);
        var wordIsLatin = Latin.IsMatch(word);
        return termSet.Terms.FirstOrDefault(term =>
            term.Skeleton.Length >= MinPhoneticSkeletonLength
            && Latin.IsMatch(term.Spelling) != wordIsLatin
            && TermSound.IsLocalMatch(term.Skeleton, skeleton))?.Spelling;
    }
}
