/*
 * Describes the output format asked of a language model: any JSON object, or JSON matching a named
 * schema, strict unless turned off.
 */
namespace Application.Abstractions;

public sealed record LlmResponseFormat(
    LlmResponseFormatType Type,
    string? SchemaName = null,
    string? SchemaJson = null,
    bool Strict = true)
{
    /// <summary>
    /// Shared instance, so SchemaName and SchemaJson stay null here.
    /// </summary>
    public static LlmResponseFormat JsonObject { get; } = new(LlmResponseFormatType.JsonObject);

    public static LlmResponseFormat JsonSchema(string name, string schemaJson, bool strict = true) =>
        new(LlmResponseFormatType.JsonSchema, name, schemaJson, strict);
}

public enum LlmResponseFormatType
{
    JsonObject,
    JsonSchema
}
