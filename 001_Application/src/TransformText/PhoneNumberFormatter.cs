/*
 * Finds runs of digits joined by spaces, brackets, dots, hyphens or non-breaking spaces, and
 * rewrites the runs that look like phone numbers into grouped form. It returns the text and one
 * replacement per rewritten run. A run is skipped when the 30 characters before it contain a
 * listed identifier or bank stem. Eleven-digit runs starting with 8 or 7 are formatted anywhere,
 * but ten-digit runs only when a phone stem appears within the 40 characters before them.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Application.TransformText;

public static class PhoneNumberFormatter
{
    private const int MobileDigits = 11;
    private const int LocalDigits = 10;
    private const int BanLookback = 30;
    private const int AnchorLookback = 40;

    /// <summary>
    /// Runs must begin and end with a digit, so "8 (999) 123-45-67" matches as a whole, while a
    /// leading '+' stays outside the match.
    /// </summary>
    private static readonly Regex RunRegex = new(@"[0-9][0-9 ().\-\u00A0]*[0-9]", RegexOptions.Compiled);

    private static readonly string[] BannedAnchors =
    [
        "инн", "огрн", "кпп", "бик", "снилс", "карт", "паспорт", "счет", "счёт", "расчетн", "расчётн",
    ];

    private static readonly string[] PhoneAnchors =
    [
        "телефон", "мобильн", "сотов", "сотк", "звони", "позвони", "набери", "набер", "номер",
    ];

    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
            return (text, Array.Empty<TextReplacement>());

        var matches = RunRegex.Matches(text);
        if (matches.Count == 0)
            return (text, Array.Empty<TextReplacement>());

        var replacements = new List<TextReplacement>();
        var result = new StringBuilder(text.Length);
        var lastEnd = 0;

        foreach (Match match in matches)
        {
            var formatted = TryFormat(text, match);
            // Runs that are rejected or already formatted leave lastEnd unchanged, so their text
            // is copied later with the next gap.
            if (formatted is null || formatted == match.Value)
                continue;

            // Copies the untouched text between the previous rewritten run and this one.
            result.Append(text, lastEnd, match.Index - lastEnd);
            result.Append(formatted);
            lastEnd = match.Index + match.Length;
            replacements.Add(new TextReplacement(match.Value, formatted));
        }

        // With no rewrites, the input string itself is returned.
        if (replacements.Count == 0)
            return (text, Array.Empty<TextReplacement>());

        result.Append(text, lastEnd, text.Length - lastEnd);
        return (result.ToString(), replacements);
    }

    private static string? TryFormat(string text, Match match)
    {
        var banWindow = Window(text, match.Index, BanLookback);
        if (ContainsAny(banWindow, BannedAnchors))
            return null;

        var digits = KeepDigits(match.Value);

        // "89991234567" becomes "8 999 123-45-67".
        if (digits.Length == MobileDigits && digits[0] == '8')
        {
            return $"8 {digits.Substring(1, 3)} {digits.Substring(4, 3)}-{digits.Substring(7, 2)}-{digits.Substring(9)}";
        }

        if (digits.Length == MobileDigits && digits[0] == '7')
        {
            // For "+79991234567", the '+' already in the text is kept and none is added, giving
            // "+7 999 123-45-67". Without the '+', one is prefixed.
            var prefix = IsAfterPlus(text, match.Index) ? string.Empty : "+";
            return $"{prefix}7 {digits.Substring(1, 3)} {digits.Substring(4, 3)}-{digits.Substring(7, 2)}-{digits.Substring(9)}";
        }

        // "телефон 9991234567" becomes "телефон 999 123-45-67".
        if (digits.Length == LocalDigits && ContainsAny(Window(text, match.Index, AnchorLookback), PhoneAnchors))
        {
            return $"{digits.Substring(0, 3)} {digits.Substring(3, 3)}-{digits.Substring(6, 2)}-{digits.Substring(8)}";
        }

        return null;
    }

    private static string Window(string text, int runStart, int length)
    {
        var start = Math.Max(0, runStart - length);
        // The window holds only text before the run, clipped at the start of the string and
        // lowercased to match the lowercase stems.
        return text.Substring(start, runStart - start).ToLowerInvariant();
    }

    private static bool ContainsAny(string window, string[] needles)
    {
        foreach (var needle in needles)
        {
            // Matching by substring lets a stem catch word forms, as "звони" inside "позвоните".
            if (window.Contains(needle, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static string KeepDigits(string value)
    {
        var digits = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (character >= '0' && character <= '9')
                digits.Append(character);
        }

        return digits.ToString();
    }

    private static bool IsAfterPlus(string text, int index)
    {
        return index > 0 && text[index - 1] == '+';
    }
}
