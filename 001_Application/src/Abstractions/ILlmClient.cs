/*
 * Sends one completion request to a language model and awaits its result, with optional
 * cancellation.
 */
namespace Application.Abstractions;

public interface ILlmClient
{
    Task<LlmCompletionResult> CompleteAsync(LlmCompletionRequest request, CancellationToken cancellationToken = default);
}
