/*
 * Carries the prompt text and optional generation settings for a language-model completion call.
 */
namespace Application.Abstractions;

public sealed record LlmCompletionRequest(
    string UserPrompt,
    string? SystemPrompt = null,
    float Temperature = 0.1f,
    int? MaxTokens = null,
    LlmResponseFormat? ResponseFormat = null);
