using Application.Abstractions;

namespace Application.TransformText;

/// <summary>
/// Сообщения и параметры запроса к языковой модели.
/// </summary>
public sealed record TransformPrompt(
    string System,
    string User,
    float Temperature,
    int MaxTokens,
    LlmResponseFormat? ResponseFormat = null);
