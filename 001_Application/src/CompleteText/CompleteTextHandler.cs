/*
 * Runs a text completion for the signed-in user, records the tokens it used as a Usage row and
 * returns only the generated text.
 */
using Application.Abstractions;
using Domain;
using MediatR;
using Microsoft.Extensions.Logging;
using Data;

namespace Application.CompleteText;

public class CompleteTextHandler : IRequestHandler<CompleteTextCommand, CompleteTextResult>
{
    private readonly ILlmClient _llmClient;
    private readonly SayPlusDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CompleteTextHandler> _logger;

    public CompleteTextHandler(
        ILlmClient llmClient,
        SayPlusDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CompleteTextHandler> logger)
    {
        _llmClient = llmClient;
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CompleteTextResult> Handle(CompleteTextCommand command, CancellationToken cancellationToken)
    {
        // An unauthenticated caller is rejected before the LLM call, so no tokens are spent or
        // recorded.
        var userId = _currentUserService.GetUserId()
            ?? throw new UnauthorizedAccessException("User is not authenticated.");
        var result = await _llmClient.CompleteAsync(command.Request, cancellationToken);

        var usage = new Usage
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            TotalTokens = result.TotalTokens,
            CreatedAt = DateTime.UtcNow
        };
        // Usage is saved only after the completion returns. If CompleteAsync throws, nothing is
        // recorded; if saving fails, the exception propagates and the text is not returned.
        _context.Usages.Add(usage);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Saved usage {UsageId} for user {UserId}: {TotalTokens} tokens",
            usage.Id,
            userId,
            usage.TotalTokens);

        return new CompleteTextResult(result.Text);
    }
}
