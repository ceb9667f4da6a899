/*
 * Returns a completion's generated text together with its total token count.
 */
namespace Application.Abstractions;

public record LlmCompletionResult(string Text, int TotalTokens);
