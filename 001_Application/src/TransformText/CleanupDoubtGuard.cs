/*
 * Checks the doubts that a cleanup model reports against the source text and the model's output.
 * Evaluate first validates every doubt and finds its match in the source. It then walks the doubts
 * from the end of the text backwards. Where the output no longer holds a doubt's fragment, it
 * looks for one of the doubt's alternatives at the same offset and replaces it with the source
 * fragment. Any failed check rejects the whole response, and the result carries a reason string.
 */
using System.Text.RegularExpressions;

namespace Application.TransformText;

public readonly record struct CleanupDoubtEvaluation(bool RejectResponse, string Reason, IReadOnlyList<CleanupDoubt> Doubts, string? RepairedText = null);

/// <summary>
/// Validates model-provided source fragments and applies safe token-bounded replacements. Every invalid item invalidates the whole response.
/// </summary>
public static class CleanupDoubtGuard
{
    private const int MaxDoubts = 5;
    private const int MaxAlternatives = 3;
    private const int MaxFragmentLength = 120;

    public static CleanupDoubtEvaluation Evaluate(string source, string responseText, IReadOnlyList<CleanupDoubt>? doubts)
    {
        if (doubts is null || doubts.Count == 0) return new(false, "none", Array.Empty<CleanupDoubt>());
        if (doubts.Count > MaxDoubts) return Reject("too_many");

        List<CleanupDoubt> normalized = new(doubts.Count);
        List<Match> sourceMatches = new(doubts.Count);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (CleanupDoubt item in doubts)
        {
            if (item is null || !TryNormalizeFragment(item.Source, out string fragment)) return Reject("invalid_source");
            // A fragment with whitespace that equals the whole source or output is rejected. A
            // single word equal to the whole text is allowed.
            if (fragment.Any(char.IsWhiteSpace) && (string.Equals(fragment, source.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(fragment, responseText.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Reject("full_text");
            // An occurrence of zero or less means the first match. For a source of "bank by the
            // bank", "bank" with occurrence 2 passes and occurrence 3 gives source_missing.
            int occurrence = item.Occurrence <= 0 ? 1 : item.Occurrence;
            List<Match> occurrences = TokenMatches(source, fragment);
            if (occurrences.Count < occurrence) return Reject("source_missing");
            string id = $"{fragment}#{occurrence}";
            // The key compares without case, so "Bank#1" and "bank#1" count as duplicates.
            if (!seen.Add(id)) return Reject("duplicate");
            normalized.Add(new(fragment, occurrence, NormalizeAlternatives(fragment, item.Alternatives)));
            sourceMatches.Add(occurrences[occurrence - 1]);
        }

        string workingText = responseText;
        bool repaired = false;
        // Going from the highest source offset down means a splice never shifts the offsets of
        // matches that are still to be handled.
        foreach (int index in Enumerable.Range(0, normalized.Count).OrderByDescending(index => sourceMatches[index].Index))
        {
            CleanupDoubt item = normalized[index];
            if (!HasOccurrence(workingText, item.Source, item.Occurrence))
            {
                Match sourceMatch = sourceMatches[index];
                Match? match = (item.Alternatives ?? Array.Empty<string>())
                    .SelectMany(alternative => TokenMatches(workingText, alternative))
                    .FirstOrDefault(match => match.Index == sourceMatch.Index);
                if (match is null) return Reject("source_changed");
                string replacement = MatchCase(match.Value, item.Source);
                workingText = workingText[..match.Index] + replacement + workingText[(match.Index + match.Length)..];
                repaired = true;
            }
        }
        return new(false, repaired ? "repaired" : "accepted", normalized, repaired ? workingText : null);
    }

    private static CleanupDoubtEvaluation Reject(string reason) => new(true, reason, Array.Empty<CleanupDoubt>());

    private static IReadOnlyList<string> NormalizeAlternatives(string source, IReadOnlyList<string>? alternatives)
    {
        if (alternatives is null || alternatives.Count == 0) return Array.Empty<string>();
        List<string> normalized = new(MaxAlternatives);
        // The set is seeded with the fragment itself, so an alternative equal to it is dropped. At
        // most three alternatives are kept.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { source };
        foreach (string value in alternatives)
            if (TryNormalizeFragment(value, out string alternative) && seen.Add(alternative))
            {
                normalized.Add(alternative);
                if (normalized.Count == MaxAlternatives) break;
            }
        return normalized;
    }

    private static bool TryNormalizeFragment(string? value, out string normalized)
    {
        normalized = value?.Trim() ?? string.Empty;
        return normalized.Length > 0 && normalized.Length <= MaxFragmentLength && !normalized.Contains('\r') && !normalized.Contains('\n');
    }

    private static bool HasOccurrence(string text, string fragment, int occurrence) => occurrence > 0 && TokenMatches(text, fragment).Count >= occurrence;

    private static List<Match> TokenMatches(string text, string fragment)
    {
        // The lookarounds forbid a letter, digit or underscore on either side, so "cat" matches in
        // "the cat." but not in "concatenate".
        string pattern = $@"(?<![\p{{L}}\p{{N}}_]){Regex.Escape(fragment)}(?![\p{{L}}\p{{N}}_])";
        return Regex.Matches(text, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase).Cast<Match>().ToList();
    }

    private static string MatchCase(string source, string replacement)
    {
        // A fragment with spaces or capitals is inserted unchanged. An all-lowercase one follows
        // the matched text: "teh" against "TEA" becomes "TEH", and against "Tea" becomes "Teh".
        if (!replacement.All(char.IsLower)) return replacement;
        if (source.All(char.IsUpper)) return replacement.ToUpperInvariant();
        if (!char.IsUpper(source[0])) return replacement;
        return char.ToUpperInvariant(replacement[0]) + replacement[1..];
    }
}
