/*
 * MediatR request that wraps one LLM completion request and yields a CompleteTextResult.
 */
using MediatR;
using Application.Abstractions;

namespace Application.CompleteText;

public record CompleteTextCommand(
    LlmCompletionRequest Request) : IRequest<CompleteTextResult>;
