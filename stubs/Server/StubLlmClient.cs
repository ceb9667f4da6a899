// Stand-in for the hosted LLM (chat completion with structured output). No model can be had
// here: it answers with the dictation from the prompt's <source> block, in the response format
// asked, doubts the words that sound like a term of the prompt's dictionary, and counts tokens
// over the prompt and the answer.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Application.Abstractions;
using Application.TransformText;

namespace Stubs.Server;

public sealed partial class StubLlmClient : ILlmClient
{
    public Task<LlmCompletionResult> CompleteAsync(LlmCompletionRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var source = ExtractSource(request.UserPrompt);
        var answer = request.ResponseFormat is null ? source : BuildJson(request.ResponseFormat, source, request.SystemPrompt);
        var tokens = CountTokens(request.SystemPrompt) + CountTokens(request.UserPrompt) + CountTokens(answer);
        return Task.FromResult(new LlmCompletionResult(answer, tokens));
    }

    /// <summary>The text inside the last &lt;source&gt; block, or the whole prompt without one.</summary>
    private static string ExtractSource(string prompt)
    {
        var start = prompt.LastIndexOf("<source>", StringComparison.Ordinal);
        var end = prompt.LastIndexOf("</source>", StringComparison.Ordinal);
        return start >= 0 && end > start
            ? prompt[(start + "<source>".Length)..end].Trim()
            : prompt.Trim();
    }

    /// <summary>
    /// Fills the schema's top-level properties: "text" gets the source, "doubts" the dictionary
    /// doubts, other arrays are empty, anything else null. A plain JSON-object request gets
    /// {"text": source}.
    /// </summary>
    private static string BuildJson(LlmResponseFormat format, string source, string? systemPrompt)
    {
        var answer = new JsonObject();
        if (format.Type == LlmResponseFormatType.JsonSchema && format.SchemaJson is not null
            && JsonNode.Parse(format.SchemaJson)?["properties"] is JsonObject properties)
        {
            foreach (var (name, schema) in properties)
            {
                answer[name] = name == "text" ? source
                    : name == "doubts" ? Doubts(source, systemPrompt)
                    : schema?["type"]?.GetValue<string>() == "array" ? new JsonArray()
                    : null;
            }
        }
        else
        {
            answer["text"] = source;
        }

        return answer.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Each source word that sounds like a word of the prompt's dictionary (TermSound, as the
    /// cleanup guards compare words) but is not written as one is a doubt with that word as the
    /// alternative; at most five, as the schema allows.
    /// </summary>
    private static JsonArray Doubts(string source, string? systemPrompt)
    {
        var doubts = new JsonArray();
        var dictionary = DictionaryRegex().Match(systemPrompt ?? string.Empty);
        var terms = TermSound.TermSet.Build(dictionary.Success ? dictionary.Groups["terms"].Value.Split(", ") : null);
        var occurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match word in WordRegex().Matches(source))
        {
            var occurrence = occurrences[word.Value] = occurrences.GetValueOrDefault(word.Value) + 1;
            var normalized = TermSound.TermSet.Normalize(word.Value);
            var skeleton = TermSound.Skeleton(normalized);
            var term = terms is null || terms.Contains(normalized) || skeleton.Length < 2
                ? null
                : terms.Terms.FirstOrDefault(t => t.Skeleton.Length >= 2 && TermSound.IsGuardMatch(t.Skeleton, skeleton));
            if (term is null)
                continue;

            doubts.Add(new JsonObject { ["source"] = word.Value, ["occurrence"] = occurrence, ["alternatives"] = new JsonArray(term.Spelling) });
            if (doubts.Count == 5)
                break;
        }

        return doubts;
    }

    /// <summary>Words, numbers and single punctuation marks each count as one token.</summary>
    private static int CountTokens(string? text) => text is null ? 0 : TokenRegex().Count(text);

    [GeneratedRegex(@"[\p{L}\p{N}]+|[^\s\p{L}\p{N}]")]
    private static partial Regex TokenRegex();

    /// <summary>The terms line of the prompt: "Словарь …, как писать: a, b, c."</summary>
    [GeneratedRegex(@"Словарь [^\n]*?, как писать: (?<terms>[^\n]*)\.\n")]
    private static partial Regex DictionaryRegex();

    /// <summary>Words bounded as CleanupDoubtGuard bounds a fragment.</summary>
    [GeneratedRegex(@"[\p{L}\p{N}_]+")]
    private static partial Regex WordRegex();
}
