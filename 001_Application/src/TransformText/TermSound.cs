namespace Application.TransformText;

/// <summary>
/// Фонетический скелет слова и сравнение скелетов по расстоянию Левенштейна
/// для поиска терминов, искажённых при распознавании.
/// </summary>
public static class TermSound
{
    /// <summary>Допустимое расстояние для локального совпадения скелетов.</summary>
    public const int LocalDistance = 0;

    /// <summary>Допустимое расстояние для совпадения на воротах.</summary>
    public const int GuardDistance = 2;

    /// <summary>
    /// Строит скелет: согласные по звучанию без гласных и подряд идущих повторов; «дж» даёт один звук.
    /// </summary>
    public static string Skeleton(string token)
    {
        var lower = token.ToLowerInvariant();
        var builder = new System.Text.StringBuilder(lower.Length);
        string? previous = null;

        for (var index = 0; index < lower.Length; index++)
        {
            // "дж" becomes the single sound "j" rather than "d" plus "zh", so a Cyrillic and a
            // Latin spelling of the same sound can match.
            if (lower[index] == 'д' && index + 1 < lower.Length && lower[index + 1] == 'ж')
            {
                // Skips the "ж" that was already consumed with the "д".
                index++;
                AppendSound(builder, "j", ref previous);
                continue;
            }

            var sound = MapToSound(lower[index]);
            if (sound.Length > 0)
            {
                AppendSound(builder, sound, ref previous);
            }
        }

        return builder.ToString();
    }

    /// <summary>Расстояние Левенштейна между двумя строками.</summary>
    public static int Distance(string left, string right)
    {
        // Uses two rolling rows, so memory is O(right length); the roles are swapped after each
        // row.
        var leftCount = left.Length;
        var rightCount = right.Length;
        var previous = new int[rightCount + 1];
        var current = new int[rightCount + 1];

        for (var column = 0; column <= rightCount; column++)
        {
            previous[column] = column;
        }

        for (var row = 1; row <= leftCount; row++)
        {
            current[0] = row;

            for (var column = 1; column <= rightCount; column++)
            {
                // Compares UTF-16 code units; multi-letter sounds such as "zh" count as two
                // characters.
                var substitution = left[row - 1] == right[column - 1] ? 0 : 1;
                current[column] = Math.Min(
                    Math.Min(current[column - 1] + 1, previous[column] + 1),
                    previous[column - 1] + substitution);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, "previous" holds the last computed row.
        return previous[rightCount];
    }

    /// <summary>
    /// Первый звук совпадает, расстояние не больше <see cref="GuardDistance"/>.
    /// </summary>
    public static bool IsGuardMatch(string termSkeleton, string sourceSkeleton)
        => termSkeleton.Length > 0
            && sourceSkeleton.Length > 0
            && sourceSkeleton[0] == termSkeleton[0]
            && Distance(sourceSkeleton, termSkeleton) <= GuardDistance;

    /// <summary>
    /// Первый звук и длина совпадают, расстояние не больше <see cref="LocalDistance"/>.
    /// </summary>
    public static bool IsLocalMatch(string termSkeleton, string sourceSkeleton)
        => termSkeleton.Length > 0
            && sourceSkeleton.Length > 0
            && sourceSkeleton[0] == termSkeleton[0]
            && sourceSkeleton.Length == termSkeleton.Length
            && Distance(sourceSkeleton, termSkeleton) <= LocalDistance;

    private static void AppendSound(System.Text.StringBuilder builder, string sound, ref string? previous)
    {
        // Merges only consecutive repeats of a sound. A vowel between them adds nothing to the
        // builder and does not reset "previous", so "папа" gives "p".
        if (sound == previous)
        {
            return;
        }

        builder.Append(sound);
        previous = sound;
    }

    private static string MapToSound(char ch) => ch switch
    {
        'а' or 'е' or 'и' or 'й' or 'о' or 'у' or 'ы' or 'э' or 'ю' or 'я' or 'ё' => string.Empty,
        'б' => "b",
        'в' => "v",
        'г' => "g",
        'д' => "d",
        'ж' => "zh",
        'з' => "z",
        'к' => "k",
        'л' => "l",
        'м' => "m",
        'н' => "n",
        'п' => "p",
        'р' => "r",
        'с' => "s",
        'т' => "t",
        'ф' => "f",
        'х' => "h",
        'ц' => "c",
        'ч' => "ch",
        'ш' or 'щ' => "sh",
        'ъ' or 'ь' => string.Empty,
        'a' or 'e' or 'i' or 'o' or 'u' or 'y' => string.Empty,
        'c' or 'q' => "k",
        'x' => "ks",
        _ => char.IsLetterOrDigit(ch) ? ch.ToString() : string.Empty,
    };

    /// <param name="Spelling">Слово из запроса в исходном написании.</param>
    /// <param name="Normalized">Слово в нижнем регистре с ё → е.</param>
    /// <param name="Skeleton">Скелет слова.</param>
    public sealed record Term(string Spelling, string Normalized, string Skeleton);

    /// <summary>
    /// Набор слов запроса со скелетами; строится один раз и дальше только читается.
    /// </summary>
    public sealed class TermSet
    {
        private readonly HashSet<string> _words;

        private TermSet(HashSet<string> words, IReadOnlyList<Term> terms)
        {
            _words = words;
            Terms = terms;
        }

        public IReadOnlyList<Term> Terms { get; }

        public bool Contains(string normalizedWord) => _words.Contains(normalizedWord);

        /// <summary>Разбивает фразы запроса на слова и собирает набор; пустой или бессловный возвращает <c>null</c>.</summary>
        public static TermSet? Build(IReadOnlyList<string>? words)
        {
            if (words is null || words.Count == 0)
            {
                return null;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var terms = new List<Term>();

            foreach (var phrase in words)
            {
                if (string.IsNullOrWhiteSpace(phrase))
                {
                    continue;
                }

                foreach (var raw in phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var normalized = Normalize(raw);
                    // Deduplication happens on the normalized form, so the first spelling seen is
                    // the one kept.
                    if (!seen.Add(normalized))
                    {
                        continue;
                    }

                    var skeleton = Skeleton(normalized);
                    // Words made only of vowels or signs get no Term but stay in the word set, so
                    // Contains still finds them.
                    if (skeleton.Length > 0)
                    {
                        terms.Add(new Term(raw.Trim(), normalized, skeleton));
                    }
                }
            }

            // The set can be non-null even when Terms is empty, if every word had an empty
            // skeleton.
            return seen.Count == 0 ? null : new TermSet(seen, terms);
        }

        /// <summary>Нижний регистр и «ё» → «е».</summary>
        public static string Normalize(string word)
            => word.ToLowerInvariant().Replace('ё', 'е');
    }
}
