using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Пишет денежные суммы знаком валюты после числа: «500 рублей» -> «500 ₽», «20 долларов» -> «20 $»,
/// «5 тысяч рублей» -> «5 000 ₽». Меняется только сумма, записанная цифрами; число словами,
/// слово валюты без числа и «руб.» в сокращениях не трогаются.
/// </summary>
public static class CurrencyTextNormalizer
{
    /// <summary>
    /// An amount is digits, optionally grouped by spaces in threes, with an optional decimal part,
    /// then an optional multiplier word and the currency word. Neither end may touch a letter or
    /// digit, so "рублевый" never matches. The dot of "руб." is kept when it also ends a sentence.
    /// </summary>
    private static readonly Regex AmountRegex = new(
        @"(?<![\p{L}\p{N}.,])(?<int>\d{1,3}(?:[ \u00A0]\d{3})+|\d+)(?:[.,](?<frac>\d+))?"
        + @"(?:[ \u00A0]+(?<mult>тысяч[аиу]?|тыс\.?|миллион(?:а|ов)?|млн\.?|миллиард(?:а|ов)?|млрд\.?))?"
        + @"[ \u00A0]*(?<cur>рубл(?:ь|я|ей|ям|ями|ях|ю|ем)|руб(?:\.(?![ \u00A0]*(?:(?-i:\p{Lu})|$)))?|доллар(?:а|ов|ам|ами|ах|у)?|евро)(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
            return (text, Array.Empty<TextReplacement>());

        var replacements = new List<TextReplacement>();
        var output = new StringBuilder(text.Length);
        var copied = 0;

        foreach (Match match in AmountRegex.Matches(text))
        {
            var amount = FormatAmount(match);
            // A fraction that the multiplier cannot absorb, such as "1,2345 тысячи", stays as it is.
            if (amount is null)
                continue;

            var formatted = amount + " " + SymbolFor(match.Groups["cur"].Value);
            if (formatted == match.Value)
                continue;

            output.Append(text, copied, match.Index - copied);
            output.Append(formatted);
            copied = match.Index + match.Length;
            replacements.Add(new TextReplacement(match.Value, formatted));
        }

        if (replacements.Count == 0)
            return (text, Array.Empty<TextReplacement>());

        output.Append(text, copied, text.Length - copied);
        return (output.ToString(), replacements);
    }

    /// <summary>
    /// Without a multiplier the amount is kept as written. With one, it is expanded to whole digits
    /// and grouped by spaces from 10 000 up: "1,5 млн" gives "1 500 000".
    /// </summary>
    private static string? FormatAmount(Match match)
    {
        var integer = match.Groups["int"].Value;
        var fraction = match.Groups["frac"].Value;
        var multiplier = match.Groups["mult"];
        if (!multiplier.Success)
        {
            // The decimal part of a plain amount is written with a comma, as usual in Russian.
            return fraction.Length == 0 ? integer : integer + "," + fraction;
        }

        var zeros = ZerosFor(multiplier.Value);
        if (fraction.Length > zeros)
            return null;

        var digits = integer.Replace(" ", string.Empty).Replace("\u00A0", string.Empty)
            + fraction + new string('0', zeros - fraction.Length);
        digits = digits.TrimStart('0');
        if (digits.Length == 0)
            digits = "0";

        return GroupThousands(digits);
    }

    private static int ZerosFor(string multiplier)
    {
        var lower = multiplier.ToLowerInvariant();
        if (lower.StartsWith("тыс", StringComparison.Ordinal))
            return 3;
        return lower.StartsWith("млн", StringComparison.Ordinal) || lower.StartsWith("миллион", StringComparison.Ordinal)
            ? 6
            : 9;
    }

    /// <summary>
    /// Four-digit amounts stay together ("5000"), longer ones are split into threes ("15 000").
    /// </summary>
    private static string GroupThousands(string digits)
    {
        if (digits.Length <= 4)
            return digits;

        var builder = new StringBuilder(digits.Length + digits.Length / 3);
        var head = digits.Length % 3;
        if (head > 0)
            builder.Append(digits, 0, head);
        for (var i = head; i < digits.Length; i += 3)
        {
            if (builder.Length > 0)
                builder.Append(' ');
            builder.Append(digits, i, 3);
        }

        return builder.ToString();
    }

    private static string SymbolFor(string currency)
    {
        var lower = currency.ToLower(CultureInfo.InvariantCulture);
        if (lower.StartsWith("руб", StringComparison.Ordinal))
            return "₽";
        return lower.StartsWith("доллар", StringComparison.Ordinal) ? "$" : "€";
    }
}
