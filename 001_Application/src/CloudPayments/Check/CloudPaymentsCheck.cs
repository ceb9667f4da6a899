using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Data;
using Application.Billing;

namespace Application.CloudPayments.Check;

/// <summary>
/// Webhook Check + для валидации InvoiceId.
/// </summary>
public record CloudPaymentsCheckCommand(CloudPaymentsCheckInput Input) : IRequest<CloudPaymentsCheckResult>;

/// <summary>
/// Checks a provider notification against the pending payment created at checkout. It returns
/// Accepted when all checks pass, and otherwise the code of the first check that fails, in this order.
/// </summary>
public class CloudPaymentsCheckHandler(SayPlusDbContext db)
    : IRequestHandler<CloudPaymentsCheckCommand, CloudPaymentsCheckResult>
{
    public async Task<CloudPaymentsCheckResult> Handle(CloudPaymentsCheckCommand command, CancellationToken cancellationToken)
    {
        var input = command.Input;
        // An empty or whitespace invoice is rejected before any database lookup.
        if (string.IsNullOrWhiteSpace(input.InvoiceId))
            return new CloudPaymentsCheckResult(CloudPaymentsCheckCodes.Rejected);

        // Only a Pending payment for this provider matches, so an invoice that was already settled
        // or belongs to another provider is not found.
        var payment = await db.Payments
            .FirstOrDefaultAsync(
                p => p.ExternalId == input.InvoiceId && p.Status == PaymentStatus.Pending && p.Provider == PaymentProvider.CloudPayments,
                cancellationToken);

        if (payment is null)
            return new CloudPaymentsCheckResult(CloudPaymentsCheckCodes.OrderNotFound);

        // Amounts are compared in minor units, so 199.9 and 199.90 both become 19990 and match.
        if (!input.Amount.HasValue || BillingPeriodCalculator.AmountToMinor(input.Amount.Value) != payment.AmountMinor)
            return new CloudPaymentsCheckResult(CloudPaymentsCheckCodes.AmountMismatch);

        // A missing currency is taken as the stored one and passes.
        var currency = input.Currency ?? payment.Currency;
        if (!string.Equals(currency, payment.Currency, StringComparison.OrdinalIgnoreCase))
            return new CloudPaymentsCheckResult(CloudPaymentsCheckCodes.AmountMismatch);

        // The account check runs only when AccountId parses as a Guid. A missing or unparsable
        // value skips it.
        if (input.AccountId is not null && Guid.TryParse(input.AccountId, out var accountId) && accountId != payment.UserId)
            return new CloudPaymentsCheckResult(CloudPaymentsCheckCodes.AccountMismatch);

        return new CloudPaymentsCheckResult(CloudPaymentsCheckCodes.Accepted);
    }
}
