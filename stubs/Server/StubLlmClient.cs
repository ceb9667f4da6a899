// Stand-in for the hosted LLM (chat completion with structured output). No model can be had
// here: it answers with the dictation from the prompt's <source> block, in the response format
// asked, and counts tokens over the prompt and the answer.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Application.Abstractions;

namespace Stubs.Server;

public sealed partial class StubLlmClient : ILlmClient
{
    public Task<LlmCompletionResult> CompleteAsync(LlmCompletionRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var source = ExtractSource(request.UserPrompt);
        var answer = request.ResponseFormat is null ? source : BuildJson(request.ResponseFormat, source);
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
    /// Fills the schema's top-level properties: "text" gets the source, arrays are empty, anything
    /// else null. A plain JSON-object request gets {"text": source}.
    /// </summary>
    private static string BuildJson(LlmResponseFormat format, string source)
    {
        var answer = new JsonObject();
        if (format.Type == LlmResponseFormatType.JsonSchema && format.SchemaJson is not null
            && JsonNode.Parse(format.SchemaJson)?["properties"] is JsonObject properties)
        {
            foreach (var (name, schema) in properties)
            {
                answer[name] = name == "text" ? source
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

    /// <summary>Words, numbers and single punctuation marks each count as one token.</summary>
    private static int CountTokens(string? text) => text is null ? 0 : TokenRegex().Count(text);

    [GeneratedRegex(@"[\p{L}\p{N}]+|[^\s\p{L}\p{N}]")]
    private static partial Regex TokenRegex();
}
