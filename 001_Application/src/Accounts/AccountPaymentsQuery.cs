/*
 * Lists a user's paid payments, newest first and capped at limit, and turns each into a display
 * row whose amount is converted from minor units by the billing calculator.
 */
using Application.Billing;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Accounts;

public sealed record AccountPaymentRow(
    DateTime PaidAtUtc,
    decimal Amount,
    string Currency,
    PlanType PlanId,
    BillingPeriod BillingPeriod);

public static class AccountPaymentsQuery
{
    public const int DefaultLimit = 50;

    public static async Task<IReadOnlyList<AccountPaymentRow>> GetPaidAsync(
        SayPlusDbContext db,
        Guid userId,
        int limit = DefaultLimit,
        CancellationToken cancellationToken = default)
    {
        // Ordering uses the same PaidAt-or-CreatedAt fallback as the row's PaidAtUtc, so rows are
        // sorted by the time they show; Take runs after ordering, so the most recent ones are
        // kept.
        var rows = await db.Payments
            .Where(p => p.UserId == userId && p.Status == PaymentStatus.Paid)
            .OrderByDescending(p => p.PaidAt ?? p.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);

        return rows.Select(p => new AccountPaymentRow(
            PaidAtUtc: p.PaidAt ?? p.CreatedAt,
            Amount: BillingPeriodCalculator.MinorToAmount(p.AmountMinor),
            Currency: p.Currency,
            PlanId: p.PlanId,
            BillingPeriod: p.BillingPeriod)).ToList();
    }
}
