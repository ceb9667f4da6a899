using System.Text;
using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Детерминированно переводит записанные словами числовые последовательности - в первую очередь номера
/// телефонов, продиктованные по частям - в цифровую форму: каждая группа слов становится группой цифр,
/// группы разделяются пробелом ("восемь девятьсот пятьсот" -> "8 900 500").
///
/// Последовательность переводится, если:
/// <list type="bullet">
/// <item>в ней не меньше трёх групп;</item>
/// <item>в ней не меньше десяти цифр;</item>
/// <item>перед ней стоит "плюс" или слово, обозначающее номер телефона, и в ней не меньше двух групп
/// и пяти цифр.</item>
/// </list>
/// Обычная речь вроде "десять двадцать" не трогается: две группы, меньше пяти цифр, нет маркера.
/// Последовательности с множителями ("тысяча", "миллион", "миллиард") не переводятся.
/// </summary>
public static class SpokenNumberNormalizer
{
    private const int MinSingleDigitRun = 3;
    private const int MinGroupRun = 3;
    private const int PhoneLengthDigits = 10;
    private const int MinAnchoredGroups = 2;
    private const int MinAnchoredDigits = 5;
    private const int AnchorLookback = 40;
    private const int MaxSeparatorLength = 4;

    /// <summary>
    /// Unlike the tokenizer in ScriptUnifier, this one leaves out "_", so "два_три" splits into two
    /// tokens. The "_" gap between them is not a separator, so the run breaks there.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);
    /// <summary>
    /// A full stop, semicolon or line break in a gap ends a run. That keeps numbers from separate
    /// sentences or lines from merging.
    /// </summary>
    private static readonly char[] SeparatorChars = [' ', '\t', '\u00A0', '-', ','];

    private static readonly HashSet<string> Multipliers = new(StringComparer.Ordinal)
    {
        "тысяча", "тысячи", "тысяч",
        "миллион", "миллиона", "миллионов",
        "миллиард", "миллиарда", "миллиардов"
    };

    /// <summary>
    /// These are prefixes matched as substrings, so inflected forms such as "телефону" or
    /// "позвоните" match too. Because the match is a plain substring, an anchor found inside an
    /// unrelated word also counts.
    /// </summary>
    private static readonly string[] Anchors =
    [
        "телефон", "мобильн", "сотов", "сотк",
        "звони", "позвони", "набери", "набер",
        "добавочн", "номер"
    ];

    /// <summary>
    /// Lookup is exact and ordinal. Callers must lower-case a word and replace "ё" with "е" before
    /// looking it up.
    /// </summary>
    private static readonly Dictionary<string, Component> Components = new(StringComparer.Ordinal)
    {
        ["ноль"] = new Component(0, 1),
        ["нуль"] = new Component(0, 1),
        ["один"] = new Component(1, 1),
        ["одна"] = new Component(1, 1),
        ["одно"] = new Component(1, 1),
        ["два"] = new Component(2, 1),
        ["две"] = new Component(2, 1),
        ["три"] = new Component(3, 1),
        ["четыре"] = new Component(4, 1),
        ["пять"] = new Component(5, 1),
        ["шесть"] = new Component(6, 1),
        ["семь"] = new Component(7, 1),
        ["восемь"] = new Component(8, 1),
        ["девять"] = new Component(9, 1),
        ["единица"] = new Component(1, 1),
        ["двойка"] = new Component(2, 1),
        ["тройка"] = new Component(3, 1),
        ["четверка"] = new Component(4, 1),
        ["пятерка"] = new Component(5, 1),
        ["шестерка"] = new Component(6, 1),
        ["семерка"] = new Component(7, 1),
        ["восьмерка"] = new Component(8, 1),
        ["девятка"] = new Component(9, 1),
        ["одиннадцать"] = new Component(11, 2),
        ["двенадцать"] = new Component(12, 2),
        ["тринадцать"] = new Component(13, 2),
        ["четырнадцать"] = new Component(14, 2),
        ["пятнадцать"] = new Component(15, 2),
        ["шестнадцать"] = new Component(16, 2),
        ["семнадцать"] = new Component(17, 2),
        ["восемнадцать"] = new Component(18, 2),
        ["девятнадцать"] = new Component(19, 2),
        ["десять"] = new Component(10, 2),
        ["двадцать"] = new Component(20, 2),
        ["тридцать"] = new Component(30, 2),
        ["сорок"] = new Component(40, 2),
        ["пятьдесят"] = new Component(50, 2),
        ["шестьдесят"] = new Component(60, 2),
        ["семьдесят"] = new Component(70, 2),
        ["восемьдесят"] = new Component(80, 2),
        ["девяносто"] = new Component(90, 2),
        ["сто"] = new Component(100, 3),
        ["двести"] = new Component(200, 3),
        ["триста"] = new Component(300, 3),
        ["четыреста"] = new Component(400, 3),
        ["пятьсот"] = new Component(500, 3),
        ["шестьсот"] = new Component(600, 3),
        ["семьсот"] = new Component(700, 3),
        ["восемьсот"] = new Component(800, 3),
        ["девятьсот"] = new Component(900, 3)
    };

    /// <summary>
    /// Если слово <paramref name="token"/> - одно из известных числительных, возвращает его значение
    /// в десятичной записи и <c>true</c>. В остальных случаях - пустую строку и <c>false</c>.
    /// </summary>
    public static bool TrySingleValueLemma(string token, out string value)
    {
        // Does no normalisation itself, so "Пять" or "четвёрка" are not found. "ноль" returns "0".
        if (Components.TryGetValue(token, out var component))
        {
            value = component.Value.ToString();
            return true;
        }

        value = string.Empty;
        return false;
    }

    public static (string Text, IReadOnlyList<TextReplacement> Replacements) Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (text, []);
        }

        // Runs come in text order and never overlap, so copiedTo only ever moves forward.
        var runs = CollectRuns(text);
        if (runs.Count == 0)
        {
            return (text, []);
        }

        var replacements = new List<TextReplacement>();
        var output = new StringBuilder(text.Length);
        var copiedTo = 0;

        foreach (var run in runs)
        {
            var parse = TryParseNumeralRun(run.Words);
            if (parse is null || !ShouldConvert(text, run, parse.Value))
            {
                continue;
            }

            // A preceding "плюс" is replaced together with the run and becomes a leading "+". For
            // example, "плюс семь девятьсот" becomes "+7 900".
            var beginMark = run.PlusStart >= 0 ? run.PlusStart : run.Start;
            var digits = (run.PlusStart >= 0 ? "+" : string.Empty) + string.Join(" ", parse.Value.Groups);

            output.Append(text, copiedTo, beginMark - copiedTo);
            output.Append(digits);
            copiedTo = run.End;
            // Reports the exact original span, including the "плюс" word and the separators.
            replacements.Add(new TextReplacement(text[beginMark..run.End], digits));
        }

        if (replacements.Count == 0)
        {
            return (text, []);
        }

        output.Append(text, copiedTo, text.Length - copiedTo);
        return (output.ToString(), replacements);
    }

    /// <summary>
    /// Обходит текст по словам и собирает максимальные последовательности, состоящие только из
    /// числительных. Незнакомое слово или промежуток, не являющийся разделителем, завершает
    /// последовательность. Для каждой последовательности запоминается позиция предшествующего "плюс".
    /// </summary>
    private static List<Run> CollectRuns(string text)
    {
        var matches = TokenRegex.Matches(text);
        var runs = new List<Run>();
        var words = new List<string>();
        var runStartMatch = -1;
        var runStartChar = -1;
        var runEndChar = -1;

        // Makes a copy of the word list before clearing it, because the same list is reused for
        // the next run.
        void Flush()
        {
            if (words.Count == 0)
            {
                return;
            }

            runs.Add(new Run(runStartChar, runEndChar, ResolvePlusStart(text, matches, runStartMatch), [.. words]));
            words.Clear();
            runStartMatch = -1;
        }

        for (var i = 0; i < matches.Count; i++)
        {
            var token = NormalizeYo(matches[i].Value).ToLowerInvariant();

            if (!Components.ContainsKey(token) && !Multipliers.Contains(token))
            {
                Flush();
                continue;
            }

            // A gap that is not a separator, such as ". ", ends the current run. The word that
            // follows then starts a new run.
            if (words.Count > 0 && !IsSeparator(text, matches[i - 1], matches[i]))
            {
                Flush();
            }

            if (words.Count == 0)
            {
                runStartMatch = i;
                runStartChar = matches[i].Index;
            }

            words.Add(token);
            runEndChar = matches[i].Index + matches[i].Length;
        }

        Flush();
        return runs;
    }

    /// <summary>
    /// Позиция слова "плюс" (или "plus"), стоящего непосредственно перед последовательностью
    /// и отделённого от неё разделителем, - или <c>-1</c>.
    /// </summary>
    private static int ResolvePlusStart(string text, MatchCollection matches, int runStartMatch)
    {
        var prevIndex = runStartMatch - 1;
        if (prevIndex < 0)
        {
            return -1;
        }

        var prev = NormalizeYo(matches[prevIndex].Value).ToLowerInvariant();
        if (prev != "плюс" && prev != "plus")
        {
            return -1;
        }

        // "плюс" must be joined to the first numeral by a separator, the same rule used inside a
        // run.
        return IsSeparator(text, matches[prevIndex], matches[runStartMatch])
            ? matches[prevIndex].Index
            : -1;
    }

    /// <summary>
    /// Промежуток между токенами считается разделителем, если его длина от одного до
    /// <see cref="MaxSeparatorLength"/> символов и он состоит только из пробелов, табуляций,
    /// неразрывных пробелов, дефисов и запятых.
    /// </summary>
    private static bool IsSeparator(string text, Match previous, Match current)
    {
        var gapStart = previous.Index + previous.Length;
        var gap = current.Index - gapStart;
        // A gap of zero means the two tokens touch, which does not count as a separator.
        if (gap <= 0 || gap > MaxSeparatorLength)
        {
            return false;
        }

        for (var i = gapStart; i < current.Index; i++)
        {
            if (Array.IndexOf(SeparatorChars, text[i]) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Разбирает последовательность числительных на группы цифр: новая группа начинается, когда разряд
    /// слова не меньше разряда предыдущего или сумма превысила бы 999. Возвращает <c>null</c>, если
    /// в последовательности есть множитель.
    /// </summary>
    private static NumeralParse? TryParseNumeralRun(IReadOnlyList<string> words)
    {
        var groups = new List<int>();
        var current = 0;
        var currentRank = int.MaxValue;
        var allSingleDigits = true;

        foreach (var word in words)
        {
            if (Multipliers.Contains(word))
            {
                return null;
            }

            // Past the multiplier check, words are keys in Components, which CollectRuns guarantees.
            // Any other word would make the indexer throw.
            var component = Components[word];

            // A new group starts when the rank does not drop, when adding would go past 999, or when
            // a unit follows 10-19. So "сто двадцать три" gives 123, while "восемь девятьсот
            // пятьсот" gives 8, 900 and 500, "одиннадцать два" gives 11 and 2, and "ноль ноль"
            // gives 0 and 0.
            if (currentRank != int.MaxValue && (component.Rank >= currentRank || current + component.Value > 999
                                                || (component.Rank == 1 && current % 100 is >= 10 and < 20)))
            {
                groups.Add(current);
                current = 0;
                currentRank = int.MaxValue;
            }

            current += component.Value;
            currentRank = component.Rank;
            if (component.Rank != 1)
            {
                allSingleDigits = false;
            }
        }

        groups.Add(current);

        var totalDigits = 0;
        foreach (var group in groups)
        {
            // A group of 0 counts as one digit and 500 counts as three. So "восемь девятьсот
            // пятьсот" gives 7 digits.
            totalDigits += group.ToString().Length;
        }

        // True only when no word has rank 2 or 3 and no two words were merged into one group.
        return new NumeralParse(groups.ToArray(), totalDigits, allSingleDigits && groups.Count == words.Count);
    }

    /// <summary>
    /// The checks run in order, and any one of them that passes is enough. Everything else needs an
    /// anchor, at least two groups and at least five digits. For example, "номер двадцать пять
    /// сорок" stays as words: 25 and 40 are four digits, one short of five.
    /// </summary>
    private static bool ShouldConvert(string text, Run run, NumeralParse parse)
    {
        if (parse.Groups.Length >= MinGroupRun)
        {
            return true;
        }

        if (parse.TotalDigits >= PhoneLengthDigits)
        {
            return true;
        }

        if (parse.AllSingleDigits && parse.Groups.Length >= MinSingleDigitRun)
        {
            return true;
        }

        // The anchor search uses the original text, so a run is also anchored by a word that comes
        // before an earlier run.
        return (run.PlusStart >= 0 || IsAnchored(text, run.Start)) && parse.Groups.Length >= MinAnchoredGroups
               && parse.TotalDigits >= MinAnchoredDigits;
    }

    /// <summary>
    /// Проверяет, есть ли в <see cref="AnchorLookback"/> символах перед последовательностью слово,
    /// обозначающее номер телефона.
    /// </summary>
    private static bool IsAnchored(string text, int runStart)
    {
        // The window is clamped at the start of the text and may begin in the middle of a word. An
        // anchor cut by the window edge is missed.
        var originOfLookback = Math.Max(0, runStart - AnchorLookback);
        var preceding = text[originOfLookback..runStart].ToLowerInvariant();

        foreach (var anchor in Anchors)
        {
            if (preceding.Contains(anchor, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeYo(string token)
    {
        // Lets spellings with "ё", such as "четвёрка", match keys written with "е".
        return token.Replace('ё', 'е').Replace('Ё', 'Е');
    }

    /// <summary>
    /// Значение числительного и его разряд: 1 - единицы, 2 - десятки (включая 10-19), 3 - сотни.
    /// </summary>
    private readonly record struct Component(int Value, int Rank);

    /// <summary>
    /// Start and End are character offsets of the first word's start and the last word's end.
    /// PlusStart is -1 when there is no "плюс".
    /// </summary>
    private sealed record Run(int Start, int End, int PlusStart, IReadOnlyList<string> Words);

    /// <summary>
    /// Последовательность числительных, разобранная на группы цифр, общее число цифр и признак того,
    /// что каждое слово дало отдельную однозначную группу.
    /// </summary>
    private readonly record struct NumeralParse(int[] Groups, int TotalDigits, bool AllSingleDigits);
}
