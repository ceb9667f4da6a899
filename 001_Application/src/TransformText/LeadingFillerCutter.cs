/*
 * Removes spoken fillers and hesitation sounds from the start of a dictated text. The text is
 * split at commas, ellipses and dashes, and up to five leading segments are walked in order.
 * Sounds and cuttable fillers are marked, address words are passed over and kept, and the walk
 * stops at the first other segment. Filler marks, but not sound marks, are undone when fewer than
 * two words would follow. Kept leading segments and the remainder are joined with ", ", and a
 * leading Cyrillic lowercase letter is capitalized. The original text with an empty cut list is
 * returned when the result is empty or identical.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Отрезает в начале голосовой диктовки служебные слова разговорной речи - «ну», «короче», «как бы»,
/// звуки «э-э-э», «м-м», - чтобы оставался только содержательный текст. Решение выносится без модели:
/// служебные слова отрезаются, только когда после них остаётся достаточно слов, звуки - всегда.
/// </summary>
public static class LeadingFillerCutter
{
    /// <summary>
    /// Body is the segment text; Start is its index in the original text, used to take the
    /// remainder verbatim.
    /// </summary>
    private readonly record struct Segment(string Body, int Start);

    private const int MaxSegments = 5;
    private const int MinWordsAfterCut = 2;

    /// <summary>
    /// Spaces do not split segments, so a filler is recognized only when it fills a whole segment.
    /// "ну, давай" loses "ну", but in "ну давай" the segment "ну давай" is not a filler and nothing
    /// is cut.
    /// </summary>
    private static readonly char[] Separators = [',', '…', '—', '–'];

    /// <summary>Служебные слова, отрезаемые, когда за ними начинается содержательная речь.</summary>
    private static readonly string[] Fillers =
    [
        "ну", "короче", "типа", "как бы", "в общем", "в принципе", "ну вот", "так вот", "то есть",
    ];

    /// <summary>Обращения, которые пропускаются при поиске служебных слов и остаются в тексте.</summary>
    private static readonly string[] Addressed =
    [
        "смотри", "смотрите", "слушай", "слушайте", "послушай", "знаешь", "коллеги", "друзья", "ребята",
    ];

    /// <summary>
    /// Matched against normalized text, where hyphens are already gone, so "э-э-э" becomes "эээ"
    /// and "м-м" becomes "мм".
    /// </summary>
    private static readonly Regex Sound = new("^(?:э|эм|мм|хм|гм)+$", RegexOptions.Compiled);

    public static (string Text, IReadOnlyList<string> Cut) Apply(string? text)
    {
        var original = (Text: text ?? string.Empty, Cut: (IReadOnlyList<string>)Array.Empty<string>());
        // Text starting with a space, digit or punctuation mark is returned untouched.
        if (string.IsNullOrEmpty(text) || !char.IsLetter(text![0]))
            return original;

        var pieces = Split(text);
        var markedFiller = new bool[pieces.Count];
        var markedSound = new bool[pieces.Count];

        var index = 0;
        while (index < pieces.Count && index < MaxSegments)
        {
            var normalized = Normalize(pieces[index].Body);
            // A segment with no letters, such as "123", ends the walk and starts the content.
            if (normalized.Length == 0)
                break;

            if (Sound.IsMatch(normalized))
            {
                markedFiller[index] = true;
                markedSound[index] = true;
                index++;
                continue;
            }

            if (Array.IndexOf(Addressed, normalized) >= 0)
            {
                index++;
                continue;
            }

            // The "значит, так" pair is cut as two segments together. Next returns non-empty text
            // only when index + 1 exists, so the second mark stays in range.
            if (normalized == "значит" && Next(pieces, index) == "так")
            {
                markedFiller[index] = true;
                markedFiller[index + 1] = true;
                index += 2;
                continue;
            }

            // On the first segment that is not cuttable, index stays on it and it becomes the
            // start of the content.
            if (!IsCutableFiller(normalized, pieces, index, text))
                break;

            markedFiller[index] = true;
            index++;
        }

        var contentStart = Math.Min(index, pieces.Count);
        // The remainder is sliced from the original text, so its own separators and spelling stay
        // exactly as dictated.
        var remainder = contentStart < pieces.Count
            ? text[pieces[contentStart].Start..].Trim()
            : string.Empty;

        var cutFillerWords = 0;
        for (var i = 0; i < pieces.Count; i++)
        {
            if (markedFiller[i] && !markedSound[i])
                cutFillerWords++;
        }

        // Guards short replies. In "ну, да", the single remaining word unmarks "ну", and the
        // result is only capitalized as "Ну, да". When every segment was marked, the empty
        // remainder has zero words, so the fillers come back too.
        if (cutFillerWords > 0 && CountWords(remainder) < MinWordsAfterCut)
        {
            for (var i = 0; i < pieces.Count; i++)
            {
                if (markedFiller[i] && !markedSound[i])
                    markedFiller[i] = false;
            }
        }

        var kept = new List<string>();
        var cut = new List<string>();
        // Leading kept segments are rejoined with ", ". "Слушай… ну, давай начнём" becomes
        // "Слушай, давай начнём" with "ну" cut.
        for (var i = 0; i < contentStart; i++)
        {
            if (markedFiller[i])
                cut.Add(pieces[i].Body.Trim());
            else
                kept.Add(pieces[i].Body.Trim());
        }

        if (remainder.Length > 0)
            kept.Add(remainder);

        var result = string.Join(", ", kept.Where(piece => piece.Length > 0));
        if (result.Length == 0)
            return original;

        var capitalized = CapitalizeFirst(result);
        // An unchanged result returns the original, so callers never get an empty cut list paired
        // with a new string.
        return string.Equals(capitalized, text, StringComparison.Ordinal)
            ? original
            : (capitalized, cut);
    }

    private static bool IsCutableFiller(string normalized, List<Segment> segments, int index, string text)
    {
        if (Array.IndexOf(Fillers, normalized) < 0)
            return false;

        // "короче" followed by a segment starting with "чем" is a comparison, not a filler, and is
        // kept.
        if (normalized == "короче" && Next(segments, index).StartsWith("чем", StringComparison.Ordinal))
            return false;

        // "то есть" in a text ending with '?' is kept, because it is part of the question.
        if (normalized == "то есть" && text.TrimEnd().EndsWith('?'))
            return false;

        return true;
    }

    private static string Next(List<Segment> segments, int index)
    {
        return index + 1 < segments.Count ? Normalize(segments[index + 1].Body) : string.Empty;
    }

    /// <summary>
    /// Each segment starts at its first non-whitespace character and ends before a separator.
    /// Separators are dropped, and runs of separators yield no empty segments.
    /// </summary>
    private static List<Segment> Split(string text)
    {
        var segments = new List<Segment>();
        var start = -1;

        for (var index = 0; index < text.Length; index++)
        {
            if (Separators.Contains(text[index]))
            {
                if (start >= 0)
                {
                    segments.Add(new Segment(text[start..index], start));
                    start = -1;
                }
            }
            else if (start < 0 && !char.IsWhiteSpace(text[index]))
            {
                start = index;
            }
        }

        if (start >= 0)
            segments.Add(new Segment(text[start..], start));

        return segments;
    }

    /// <summary>Оставляет буквы в нижнем регистре и одиночные пробелы между словами, «ё» заменяет на «е».</summary>
    private static string Normalize(string body)
    {
        var buffer = new StringBuilder(body.Length);
        foreach (var character in body.ToLowerInvariant())
        {
            if (char.IsLetter(character))
                buffer.Append(character == 'ё' ? 'е' : character);
            else if (char.IsWhiteSpace(character) && buffer.Length > 0 && buffer[^1] != ' ')
                buffer.Append(' ');
        }

        return buffer.ToString().Trim();
    }

    private static int CountWords(string text)
    {
        // Splits only on spaces and counts pieces containing a letter or digit, so a lone dash is
        // not a word.
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Count(word => word.Any(char.IsLetterOrDigit));
    }

    private static string CapitalizeFirst(string text)
    {
        var first = text[0];
        // Only Cyrillic а–я and ё are capitalized; Latin or other first letters are left as they
        // are.
        if (first is not (>= 'а' and <= 'я' or 'ё'))
            return text;

        return char.ToUpperInvariant(text[0]) + text[1..];
    }
}
