/*
 * Cleans and bounds every text of a context. Control characters become spaces, carriage returns
 * are dropped, values are trimmed, blank values become null, and each field is cut to its own
 * limit. Earlier phrases are cleaned one by one, only the last five kept are retained, and older
 * ones are then dropped until their combined length fits the history budget. A context with
 * nothing left in it becomes null rather than an empty record.
 */
namespace Application.TransformText;

public static class DictationContextSanitizer
{
    public const int MaxApplicationNameLength = 64;
    public const int MaxWindowTitleLength = 160;
    public const int MaxPreviousPhrases = 5;
    public const int MaxPhraseLength = 240;
    /// <summary>
    /// Limit on the combined length of kept phrases, checked after each phrase has already been cut
    /// to MaxPhraseLength.
    /// </summary>
    public const int MaxHistoryLength = 1000;
    public const int MaxFieldBeforeLength = 400;
    public const int MaxFieldAfterLength = 100;

    public static DictationContext? Sanitize(DictationContext? context)
    {
        if (context is null)
            return null;

        var phrases = new List<string>();
        // Nullable annotations are not enforced at runtime, so a null list is tolerated and
        // treated as no phrases.
        if (context.PreviousPhrases is not null)
        {
            foreach (var phrase in context.PreviousPhrases)
            {
                var cleanPhrase = Clean(phrase, MaxPhraseLength);
                // Blank phrases give null from Clean and are skipped, so they do not count toward
                // the five.
                if (cleanPhrase is not null)
                    phrases.Add(cleanPhrase);
            }
        }

        // Keeps the tail of the list; with seven phrases the first two are skipped.
        if (phrases.Count > MaxPreviousPhrases)
            phrases = phrases.Skip(phrases.Count - MaxPreviousPhrases).ToList();

        var historyLength = 0;
        var boundedPhrases = new List<string>();
        // Walks from the last phrase backward and inserts at the front, so kept phrases keep their
        // order. The first phrase examined is always kept, so history is never emptied by the
        // length limit alone.
        for (var i = phrases.Count - 1; i >= 0; i--)
        {
            // For example, of five phrases of 240 characters only four are kept: after four (960)
            // the fifth would make 1200.
            if (historyLength + phrases[i].Length > MaxHistoryLength && boundedPhrases.Count > 0)
                break;

            boundedPhrases.Insert(0, phrases[i]);
            historyLength += phrases[i].Length;
        }

        var sanitized = new DictationContext(
            Clean(context.ApplicationName, MaxApplicationNameLength),
            Clean(context.WindowTitle, MaxWindowTitleLength),
            boundedPhrases,
            Clean(context.FieldBefore, MaxFieldBeforeLength),
            Clean(context.FieldAfter, MaxFieldAfterLength));

        // Returns null when every field came out empty, so callers get either useful context or
        // none.
        return sanitized.ApplicationName is not null
            || sanitized.WindowTitle is not null
            || sanitized.PreviousPhrases.Count != 0
            || sanitized.FieldBefore is not null
            || sanitized.FieldAfter is not null
            ? sanitized
            : null;
    }

    /// <summary>
    /// Drops each '\r', so CRLF becomes LF, and turns every other control character except '\n' and
    /// '\t' into a space. The result is then trimmed and cut to maxLength. For example, "\tApp\r\n"
    /// becomes "App".
    /// </summary>
    private static string? Clean(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var buffer = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (character == '\r')
                continue;

            buffer.Append(char.IsControl(character) && character != '\n' && character != '\t'
                ? ' '
                : character);
        }

        var cleaned = buffer.ToString().Trim();
        if (cleaned.Length == 0)
            return null;

        // Truncation keeps the leading characters; a 70-character application name keeps its first
        // 64.
        return cleaned.Length <= maxLength
            ? cleaned
            : cleaned[..maxLength];
    }
}
