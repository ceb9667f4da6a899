/*
 * Turns dictated text into its final form. Spoken symbols are normalized first; with cleanup and
 * translation both off, that text is returned unchanged. Otherwise a prompt is built and sent
 * through MediatR as a CompleteTextCommand, and the reply goes down one of three acceptance paths:
 * context JSON, cleanup JSON with doubts, or plain text. Each path ends in AcceptOrFallback, which
 * keeps the source when the reply is empty or not Russian and polishes accepted text. The current
 * user's remaining quota percent is attached on every path.
 */
using System.Text.Json;
using Application.Abstractions;
using Application.Accounts;
using Application.CompleteText;
using Data;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.TransformText;

public class TransformTextHandler(
    IMediator mediator,
    SayPlusDbContext dbContext,
    ICurrentUserService currentUserService,
    ILogger<TransformTextHandler> logger)
    : IRequestHandler<TransformTextCommand, TransformTextResult>
{
    /// <summary>
    /// Case-insensitive matching lets JSON keys in any casing map onto ContextCleanupResponse
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions ContextJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Limits applied by ResolveTerms: at most 300 accepted terms, each cut to 64 characters.
    /// </summary>
    private const int MaxTerms = 300;
    private const int MaxTermLength = 64;

    public async Task<TransformTextResult> Handle(
        TransformTextCommand command,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(command.Text))
        {
            throw new ArgumentException("Text is required.", nameof(command.Text));
        }

        // The decision stays null unless the context path runs, and doubts stay empty unless a
        // doubt-aware path accepts some.
        string? contextCandidateDecision = null;
        IReadOnlyList<CleanupDoubt> doubts = [];
        // Symbol normalization runs before the mode check, so the pass-through result is
        // normalized too.
        var source = SpokenSymbolNormalizer.Apply(command.Text).Text;
        string text;
        // With both modes off there is no LLM call, no Russian check and no polishing.
        if (command.CleanupMode == CleanupModeId.None
            && command.Translation == TranslationTargetId.None)
        {
            text = source;
        }
        else
        {
            var terms = ResolveTerms(command.Terms);
            if (terms is not null)
            {
                logger.LogInformation("Client cleanup terms: {Count}", terms.Count);
            }
            // Context is used only for untranslated Full-variant requests. A non-null value here
            // also selects the context acceptance path below.
            var safeContext = command.Translation == TranslationTargetId.None
                && command.PromptVariant == PromptVariantId.Full
                ? DictationContextSanitizer.Sanitize(command.Context)
                : null;
            // Редактирование использует свой вариант промпта (PromptVariant)
            // вместо cleanup/перевода — остальной путь (LLM → проверки) тот же.
            var prompt = TransformPromptBuilder.BuildPrompt(
                source,
                command.CleanupMode,
                command.Translation,
                terms,
                command.PromptVariant,
                safeContext);
            var completed = await mediator.Send(
                new CompleteTextCommand(new LlmCompletionRequest(
                    prompt.User,
                    prompt.System,
                    prompt.Temperature,
                    prompt.MaxTokens,
                    prompt.ResponseFormat)),
                cancellationToken);

            // Path order matters: a sanitized context takes precedence over the
            // cleanup-with-doubts path even when cleanup is on.
            if (safeContext is not null)
            {
                text = AcceptContextOrFallback(
                    command,
                    source,
                    completed.Text,
                    safeContext,
                    out contextCandidateDecision,
                    out doubts);
            }
            else if (command.CleanupMode != CleanupModeId.None
                && command.Translation == TranslationTargetId.None
                && command.PromptVariant == PromptVariantId.Full)
            {
                // Untranslated Full-variant cleanup without context expects a JSON reply carrying
                // text and doubts.
                text = AcceptCleanupResponseOrFallback(
                    command,
                    source,
                    completed.Text,
                    out doubts);
            }
            else
            {
                // Translation or a non-Full variant: the reply is taken as plain text.
                text = AcceptOrFallback(command, source, completed.Text);
            }
        }
        // The quota lookup runs after the transform on every path, including pass-through.
        var remainingPercent = await ResolveRemainingPercentAsync(cancellationToken);
        return new TransformTextResult(text, remainingPercent, contextCandidateDecision, doubts);
    }

    /// <summary>
    /// Trims each term, skips blanks, cuts it to 64 characters and drops case-insensitive
    /// duplicates, keeping the first spelling. For example, ["  API ", "api", " "] gives ["API"].
    /// Returns null instead of an empty list when nothing survives.
    /// </summary>
    private static IReadOnlyList<string>? ResolveTerms(IReadOnlyList<string>? terms)
    {
        if (terms is null || terms.Count == 0)
        {
            return null;
        }

        var resolved = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in terms)
        {
            // The cap counts accepted terms, so skipped blanks and duplicates do not use it up.
            if (resolved.Count >= MaxTerms)
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var trimmed = raw.Trim();
            if (trimmed.Length > MaxTermLength)
            {
                trimmed = trimmed[..MaxTermLength];
            }

            // Duplicates are checked after truncation, so two long terms sharing their first 64
            // characters collapse into one.
            if (seen.Add(trimmed))
            {
                resolved.Add(trimmed);
            }
        }

        return resolved.Count > 0 ? resolved : null;
    }

    /// <summary>
    /// Parses the cleanup reply as JSON. Unparseable plain text is still accepted without doubts;
    /// broken JSON or empty text falls back to the source. Valid text goes on to doubt validation.
    /// </summary>
    private string AcceptCleanupResponseOrFallback(
        TransformTextCommand command,
        string source,
        string completed,
        out IReadOnlyList<CleanupDoubt> doubts)
    {
        var response = CleanupResponseParser.Parse(completed);
        if (response is null)
        {
            doubts = [];
            var trimmed = completed.TrimStart();
            // A reply starting with '{' or '<' is taken as failed structured output and discarded;
            // any other non-empty text counts as a usable plain cleanup.
            if (trimmed.Length > 0
                && trimmed[0] != '{'
                && trimmed[0] != '<')
            {
                // Старый промпт возвращал только текст. К новому контракту
                // некоторые модели возвращаются не сразу, поэтому сохраняем
                // рабочий cleanup и не отбрасываем результат из-за JSON-обёртки.
                logger.LogWarning("Cleanup returned plain text instead of JSON; continuing without doubts");
                return AcceptOrFallback(command, source, completed);
            }

            logger.LogWarning("Cleanup with doubts returned invalid JSON");
            // Passing an empty string makes AcceptOrFallback use the source instead of the reply.
            return AcceptOrFallback(command, source, string.Empty);
        }

        if (string.IsNullOrWhiteSpace(response.Text))
        {
            doubts = [];
            logger.LogWarning("Cleanup with doubts returned empty text");
            return AcceptOrFallback(command, source, string.Empty);
        }

        return ValidateDoubtsOrFallback(command, source, response.Doubts, response.Text, out doubts);
    }

    /// <summary>
    /// Deserializes the context reply and lets ContextCandidateGuard judge it, then sends the
    /// chosen text through doubt validation. The guard's reason is returned as the decision, and
    /// invalid JSON is reported as "invalid_response".
    /// </summary>
    private string AcceptContextOrFallback(
        TransformTextCommand command,
        string source,
        string completed,
        DictationContext context,
        out string? decision,
        out IReadOnlyList<CleanupDoubt> doubts)
    {
        ContextCleanupResponse? response;
        try
        {
            // Only JsonException is caught; other exceptions from deserialization propagate.
            response = JsonSerializer.Deserialize<ContextCleanupResponse>(completed, ContextJsonOptions);
        }
        catch (JsonException)
        {
            response = null;
        }

        if (response is null
            || string.IsNullOrWhiteSpace(response.Text))
        {
            decision = "invalid_response";
            doubts = [];
            logger.LogWarning("Context cleanup returned invalid JSON or empty text");
            return AcceptOrFallback(command, source, string.Empty);
        }

        var evaluation = ContextCandidateGuard.Evaluate(
            source,
            response.Text,
            response.Candidate,
            context);
        // The guard's reason is passed out and becomes ContextCandidateDecision in the result.
        decision = evaluation.Reason;
        logger.LogInformation("Context cleanup candidate decision: {Decision}", decision);

        // Отвергнутый ответ целиком — консервативный fallback.
        if (evaluation.RejectResponse)
        {
            doubts = [];
            return AcceptOrFallback(command, source, string.Empty);
        }

        // When the guard supplies ShadowText, it replaces the model's text before the doubts are
        // checked.
        return ValidateDoubtsOrFallback(
            command,
            source,
            response.Doubts,
            evaluation.ShadowText ?? response.Text,
            out doubts);
    }

    /// <summary>
    /// CleanupDoubtGuard checks the proposed doubts against the source and the reply text. A
    /// rejection discards the whole reply; otherwise the accepted doubts are passed out and
    /// RepairedText, when present, replaces the reply text.
    /// </summary>
    private string ValidateDoubtsOrFallback(
        TransformTextCommand command,
        string source,
        IReadOnlyList<CleanupDoubt>? proposed,
        string responseText,
        out IReadOnlyList<CleanupDoubt> doubts)
    {
        var doubtEvaluation = CleanupDoubtGuard.Evaluate(source, responseText, proposed);
        if (doubtEvaluation.RejectResponse)
        {
            doubts = [];
            logger.LogWarning("Cleanup doubts rejected: {Reason}", doubtEvaluation.Reason);
            return AcceptOrFallback(command, source, string.Empty);
        }

        doubts = doubtEvaluation.Doubts;
        if (doubts.Count > 0)
        {
            logger.LogInformation("Cleanup doubts accepted: {Count}", doubts.Count);
        }

        return AcceptOrFallback(
            command,
            source,
            doubtEvaluation.RepairedText ?? responseText);
    }

    /// <summary>
    /// For translations, the reply is returned raw, or the source if the reply is empty, with no
    /// language checks. For cleanup, an empty or non-Russian reply falls back to the polished
    /// source. If the source itself has a Russian-text issue, RussianTextRequiredException is
    /// thrown instead. Accepted text is polished against the source and then form-normalized.
    /// </summary>
    private string AcceptOrFallback(TransformTextCommand command, string source, string completed)
    {
        // This check only logs; the empty reply is still handled by the branches below.
        if (string.IsNullOrWhiteSpace(completed))
        {
            logger.LogWarning(
                "LLM returned empty text. Cleanup={Cleanup}, Translation={Translation}",
                command.CleanupMode,
                command.Translation);
        }

        if (command.Translation != TranslationTargetId.None)
        {
            return string.IsNullOrWhiteSpace(completed) ? source : completed;
        }

        // The source's own issue decides whether a fallback to the source is allowed or an
        // exception is thrown.
        var issue = RussianTextGuard.FindIssue(source);

        if (string.IsNullOrWhiteSpace(completed))
        {
            if (issue != RussianTextIssue.None)
            {
                throw new RussianTextRequiredException();
            }

            // Polishing the source against itself gives a cleaned-up fallback without any LLM
            // wording.
            return NormalizeForm(CleanupFidelityGuard.PolishCleanup(source, source));
        }

        var resultIssue = RussianTextGuard.FindIssue(completed);

        if (resultIssue != RussianTextIssue.None)
        {
            logger.LogWarning(
                "LLM returned non-Russian cleanup. SourceIssue={SourceIssue}, ResultIssue={ResultIssue}",
                issue,
                resultIssue);

            if (issue != RussianTextIssue.None)
            {
                throw new RussianTextRequiredException();
            }

            return NormalizeForm(CleanupFidelityGuard.PolishCleanup(source, source));
        }

        // Normal path: the reply is polished using the source as reference, then form-normalized.
        return NormalizeForm(CleanupFidelityGuard.PolishCleanup(source, completed));
    }

    /// <summary>
    /// Applies TextNormalizer only to text that RussianTextGuard does not flag and that
    /// IsMostlyRussian accepts. Other text is returned as is.
    /// </summary>
    private string NormalizeForm(string text)
    {
        // Fail-open: подозрительный язык или чужой алфавит вывод не трогает.
        if (RussianTextGuard.IsSuspect(text)
            || !CleanupFidelityGuard.IsMostlyRussian(text))
        {
            return text;
        }

        // The replacement count is used only for logging.
        var (normalized, replacements) = TextNormalizer.Apply(text);

        if (replacements.Count > 0)
        {
            logger.LogInformation("Text form normalized: {Count}", replacements.Count);
        }

        return normalized;
    }

    /// <summary>
    /// Returns null when there is no current user. Otherwise it returns RemainingPercent from the
    /// account token quota query.
    /// </summary>
    private async Task<int?> ResolveRemainingPercentAsync(CancellationToken cancellationToken)
    {
        var userId = currentUserService.GetUserId();
        if (userId is null)
        {
            return null;
        }

        var quota = await AccountTokenQuotaQuery.GetAsync(
            dbContext,
            userId.Value,
            cancellationToken);

        return quota.RemainingPercent;
    }
}
