using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Reason is the diagnostic decision returned to the client; ShadowText, when set, is the model
/// text with the candidate taken back out; RejectResponse drops the whole reply.
/// </summary>
public readonly record struct ContextCandidateEvaluation(
    ContextCandidateStatus Status,
    string Reason,
    bool RejectResponse,
    string? ShadowText = null);

/// <summary>
/// Checks the context candidate in shadow mode: a candidate is judged and reported as would-apply
/// or rejected, but never written into the text. The text keeps the dictated word, and a reply
/// that copies the context into the dictation is rejected as a whole.
/// </summary>
public static class ContextCandidateGuard
{
    /// <summary>
    /// Three words in a row that the dictation lacks and the context holds count as copied
    /// context, not as a cleanup fix of single words.
    /// </summary>
    private const int CopiedRunLength = 3;

    private static readonly Regex TokenRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    public static ContextCandidateEvaluation Evaluate(
        string source,
        string responseText,
        ContextCleanupCandidate? candidate,
        DictationContext context)
    {
        var sourceWords = new HashSet<string>(Tokens(source), StringComparer.Ordinal);
        var contextTokens = ContextTokens(context);
        if (HasCopiedRun(Tokens(responseText), sourceWords, contextTokens))
            return new(ContextCandidateStatus.Rejected, "context_copied", true);

        if (candidate is null)
            return new(ContextCandidateStatus.NotOffered, "not_offered", false);

        var from = Normalize(candidate.Source ?? string.Empty);
        var to = Normalize(candidate.Replacement ?? string.Empty);
        // Only one existing word may be swapped for one other word.
        if (!IsSingleWord(from) || !IsSingleWord(to) || from == to)
            return Judge(ContextCandidateStatus.Rejected, "invalid_candidate", candidate, responseText, sourceWords);
        if (!sourceWords.Contains(from))
            return Judge(ContextCandidateStatus.Rejected, "source_missing", candidate, responseText, sourceWords);
        if (!contextTokens.Contains(to))
            return Judge(ContextCandidateStatus.Rejected, "replacement_not_in_context", candidate, responseText, sourceWords);
        // The prompt asks for the same pronunciation, so the consonant skeletons must be close.
        if (!TermSound.IsGuardMatch(TermSound.Skeleton(to), TermSound.Skeleton(from)))
            return Judge(ContextCandidateStatus.Rejected, "sound_mismatch", candidate, responseText, sourceWords);

        return Judge(ContextCandidateStatus.WouldApply, "would_apply", candidate, responseText, sourceWords);
    }

    /// <summary>
    /// When the model already put the replacement into the text, against the prompt, the dictated
    /// word is put back so the shadow candidate never changes the result.
    /// </summary>
    private static ContextCandidateEvaluation Judge(
        ContextCandidateStatus status,
        string reason,
        ContextCleanupCandidate candidate,
        string responseText,
        HashSet<string> sourceWords)
    {
        var to = Normalize(candidate.Replacement ?? string.Empty);
        var from = (candidate.Source ?? string.Empty).Trim();
        if (!IsSingleWord(to) || !sourceWords.Contains(Normalize(from)) || sourceWords.Contains(to))
            return new(status, reason, false);

        var applied = false;
        var restored = TokenRegex.Replace(responseText, match =>
        {
            if (Normalize(match.Value) != to)
                return match.Value;
            applied = true;
            return char.IsUpper(match.Value[0]) ? char.ToUpperInvariant(from[0]) + from.Substring(1) : from;
        });

        return applied
            ? new(status, reason + "_restored", false, restored)
            : new(status, reason, false);
    }

    private static bool HasCopiedRun(List<string> response, HashSet<string> sourceWords, List<string> contextTokens)
    {
        for (var start = 0; start + CopiedRunLength <= response.Count; start++)
        {
            var run = response.GetRange(start, CopiedRunLength);
            if (run.Any(sourceWords.Contains))
                continue;

            for (var at = 0; at + CopiedRunLength <= contextTokens.Count; at++)
            {
                if (contextTokens.GetRange(at, CopiedRunLength).SequenceEqual(run, StringComparer.Ordinal))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each context field is tokenized on its own; the separators keep a run from spanning two
    /// fields.
    /// </summary>
    private static List<string> ContextTokens(DictationContext context)
    {
        var tokens = new List<string>();
        var parts = new List<string?> { context.ApplicationName, context.WindowTitle, context.FieldBefore, context.FieldAfter };
        parts.AddRange(context.PreviousPhrases ?? Array.Empty<string>());
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            tokens.AddRange(Tokens(part!));
            tokens.Add(string.Empty);
        }

        return tokens;
    }

    private static List<string> Tokens(string text)
        => TokenRegex.Matches(text).Cast<Match>().Select(match => Normalize(match.Value)).ToList();

    private static bool IsSingleWord(string normalized)
        => normalized.Length > 0 && TokenRegex.Match(normalized) is { Success: true } match && match.Length == normalized.Length;

    private static string Normalize(string word) => word.Trim().ToLowerInvariant().Replace('ё', 'е');
}
