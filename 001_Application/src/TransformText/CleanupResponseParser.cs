using System.Text.Json;
using System.Text.RegularExpressions;

namespace Application.TransformText;

/// <summary>
/// Reads the cleanup-with-doubts reply, {"text":"...","doubts":[...]}, into a CleanupResponse.
/// Returns null for anything that is not such a JSON object, so the handler can tell plain text
/// from broken structured output.
/// </summary>
public static class CleanupResponseParser
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Some models wrap the JSON in a Markdown code fence even in structured-output mode.
    /// </summary>
    private static readonly Regex FenceRegex = new(
        @"^```[A-Za-z]*\s*(?<body>[\s\S]*?)\s*```$",
        RegexOptions.Compiled);

    public static CleanupResponse? Parse(string completed)
    {
        if (string.IsNullOrWhiteSpace(completed))
            return null;

        var json = completed.Trim();
        var fence = FenceRegex.Match(json);
        if (fence.Success)
            json = fence.Groups["body"].Value;

        if (json.Length == 0 || json[0] != '{')
            return null;

        try
        {
            var response = JsonSerializer.Deserialize<CleanupResponse>(json, Options);
            // A missing "text" binds as null; it is returned as empty so the handler reports empty
            // text rather than invalid JSON.
            return response is null ? null : response with { Text = response.Text ?? string.Empty };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
