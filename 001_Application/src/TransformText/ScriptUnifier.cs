/*
 * Rewrites each word that mixes Cyrillic and ASCII Latin letters into Cyrillic only, and returns
 * the new text along with every original and rewritten token. Apply scans word-like tokens and
 * keeps only those IsMixedScript accepts. ConvertToken rebuilds each kept token by passing every
 * character through LatinToCyrillic. Text between replaced tokens is copied unchanged, and when
 * nothing is replaced the input string itself is returned.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Детерминированный перевод "смешанных" токенов - слов, в которых кириллица встречается
/// вперемешку с латинскими буквами, например "Для вas", "рestify" или "кvартира".
///
/// Кириллица сохраняется как есть, а латинские буквы заменяются на кириллические по звучанию
/// ("вas" -> "вас"). Заглавная латинская буква даёт заглавную кириллическую.
///
/// Токены из одной системы письма не затрагиваются.
/// </summary>
public static class ScriptUnifier
{
    /// <summary>
    /// Letters, digits and underscores form one token, so "кv_2" is checked and converted as a
    /// whole.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"[\p{L}\p{N}_]+", RegexOptions.Compiled);

    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (text, []);
        }

        var replacements = new List<TextReplacement>();
        var output = new StringBuilder(text.Length);
        // End of the last replaced token; text from here up to the next replacement is copied
        // unchanged.
        var lastIndex = 0;

        foreach (Match match in TokenRegex.Matches(text))
        {
            var token = match.Value;
            if (!IsMixedScript(token))
            {
                continue;
            }

            var unified = ConvertToken(token);
            if (unified == token)
            {
                continue;
            }

            output.Append(text, lastIndex, match.Index - lastIndex);
            output.Append(unified);
            lastIndex = match.Index + match.Length;
            replacements.Add(new TextReplacement(token, unified));
        }

        if (replacements.Count == 0)
        {
            return (text, replacements);
        }

        output.Append(text, lastIndex, text.Length - lastIndex);
        return (output.ToString(), replacements);
    }

    private static bool IsMixedScript(string token)
    {
        var hasCyrillic = false;
        var hasLatin = false;

        foreach (var ch in token)
        {
            // Only the Cyrillic block U+0400–U+04FF and ASCII letters count, so accented Latin
            // letters never make a token mixed.
            if (ch is >= '\u0400' and <= '\u04FF')
            {
                hasCyrillic = true;
            }
            else if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
            {
                hasLatin = true;
            }
        }

        return hasCyrillic && hasLatin;
    }

    private static string ConvertToken(string token)
    {
        // The extra capacity is there because 'j' and 'x' each become two Cyrillic letters.
        var builder = new StringBuilder(token.Length + 2);

        foreach (var ch in token)
        {
            builder.Append(LatinToCyrillic(ch));
        }

        return builder.ToString();
    }

    private static string LatinToCyrillic(char ch)
    {
        var lower = char.ToLowerInvariant(ch);

        // Mapping is by sound on the lowercased character, so "вas" becomes "вас", and 'c', 'k'
        // and 'q' all give "к".
        var mapped = lower switch
        {
            'a' => "а",
            'b' => "б",
            'c' => "к",
            'd' => "д",
            'e' => "е",
            'f' => "ф",
            'g' => "г",
            'h' => "х",
            'i' => "и",
            'j' => "дж",
            'k' => "к",
            'l' => "л",
            'm' => "м",
            'n' => "н",
            'o' => "о",
            'p' => "п",
            'q' => "к",
            'r' => "р",
            's' => "с",
            't' => "т",
            'u' => "у",
            'v' => "в",
            'w' => "в",
            'x' => "кс",
            'y' => "й",
            'z' => "з",
            _ => ch.ToString()
        };

        // Lowercase input returns the mapping as is. Otherwise only the first letter is
        // upper-cased, so "X" gives "Кс", while "Д" or a digit stays the same.
        if (mapped.Length == 0 || char.IsLower(ch))
        {
            return mapped;
        }

        var first = char.ToUpperInvariant(mapped[0]);
        return first + mapped[1..];
    }
}
