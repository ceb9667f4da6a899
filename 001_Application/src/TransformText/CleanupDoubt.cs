using System.Text.Json;
using System.Text.Json.Serialization;

namespace Application.TransformText;

/// <summary>A suspicious source fragment returned by the cleanup model together with safe replacements.</summary>
public sealed record CleanupDoubt(string Source, int Occurrence = 1, [property: JsonConverter(typeof(StringListJsonConverter))] IReadOnlyList<string>? Alternatives = null);

/// <summary>The cleanup response shape: the cleaned text and optional doubts.</summary>
public sealed record CleanupResponse(string Text, IReadOnlyList<CleanupDoubt>? Doubts = null);

/// <summary>
/// Accepts an array of fragments, a comma-separated string or no alternatives at all.
/// </summary>
public sealed class StringListJsonConverter : JsonConverter<IReadOnlyList<string>?>
{
    public override IReadOnlyList<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        // A string is split on commas and trimmed, so "a, b" gives two entries and no alternative
        // can contain a comma in this form.
        if (reader.TokenType == JsonTokenType.String) return reader.GetString()?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        // Array entries may be null, and the guard drops them.
        if (reader.TokenType == JsonTokenType.StartArray) return JsonSerializer.Deserialize<List<string>>(ref reader, options);
        // Numbers, objects and other tokens fail the whole deserialization.
        throw new JsonException("Expected a string or an array of strings.");
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<string>? value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, options);
}
