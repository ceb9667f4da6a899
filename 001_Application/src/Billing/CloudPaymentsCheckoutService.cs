/*
 * Starts a CloudPayments checkout by finding the plan, picking its monthly or yearly price in
 * minor units, saving a Pending payment and returning the values for the checkout request. The
 * payment's Guid, written without hyphens, becomes the external id that later notifications are
 * matched against. Amounts and the recurrence pair come from BillingPeriodCalculator.
 */
using Domain;
using Data;
using Microsoft.EntityFrameworkCore;

namespace Application.Billing;

public sealed class CloudPaymentsCheckoutResult
{
    public required Guid PaymentId { get; init; }
    public required string ExternalId { get; init; }
    public required Guid UserId { get; init; }
    public required string AccountId { get; init; }
    public required PlanType PlanType { get; init; }
    public required BillingPeriod BillingPeriod { get; init; }
    public required string PlanName { get; init; }
    public required string Description { get; init; }
    public required decimal Amount { get; init; }
    public required int AmountMinor { get; init; }
    public required string Currency { get; init; }
    public required decimal RecurrentAmount { get; init; }
    public required int RecurrentPeriod { get; init; }
    public required string RecurrentInterval { get; init; }
    public required string MetadataJson { get; init; }
}

public sealed class CloudPaymentsCheckoutService
{
    private readonly SayPlusDbContext _db;

    public CloudPaymentsCheckoutService(SayPlusDbContext db)
    {
        _db = db;
    }

    public async Task<CloudPaymentsCheckoutResult> StartCheckoutAsync(
        Guid userId,
        PlanType planType,
        BillingPeriod billingPeriod,
        CancellationToken cancellationToken = default)
    {
        // Trial is rejected before any database access, so no payment row is created for it.
        if (planType == PlanType.Trial)
            throw new ArgumentException("Trial plan cannot be purchased.", nameof(planType));

        var plan = await _db.Plans
            .FirstOrDefaultAsync(p => p.Type == planType, cancellationToken)
            ?? throw new InvalidOperationException($"Plan {planType} is not configured.");

        // A yearly purchase requires YearlyPriceMinor on the plan and throws if it is null; every
        // other period uses PriceMinor.
        var amountMinor = billingPeriod == BillingPeriod.Yearly
            ? plan.YearlyPriceMinor ?? throw new InvalidOperationException($"Yearly price is not set for plan {planType}.")
            : plan.PriceMinor;

        var paymentId = Guid.NewGuid();
        // Format N gives 32 hex digits with no hyphens, and this exact string is stored as the
        // payment's ExternalId.
        var externalId = paymentId.ToString("N");
        var now = DateTime.UtcNow;

        var payment = new Payment
        {
            Id = paymentId,
            UserId = userId,
            Provider = PaymentProvider.CloudPayments,
            PlanId = planType,
            BillingPeriod = billingPeriod,
            AmountMinor = amountMinor,
            Currency = "RUB",
            Status = PaymentStatus.Pending,
            ExternalId = externalId,
            CreatedAt = now
        };

        _db.Payments.Add(payment);
        // The payment is saved before the result is built, so the Pending row exists even if the
        // caller never goes on to pay.
        await _db.SaveChangesAsync(cancellationToken);

        var (recurrentPeriod, recurrentInterval) = BillingPeriodCalculator.ToCloudPaymentsRecurrent(billingPeriod);
        var periodLabel = billingPeriod == BillingPeriod.Yearly ? "год" : "месяц";

        // Amount and RecurrentAmount hold the same value, so 99900 minor units become 999.00 for
        // both, and a yearly purchase recurs every 12 months at that amount.
        return new CloudPaymentsCheckoutResult
        {
            PaymentId = paymentId,
            ExternalId = externalId,
            UserId = userId,
            AccountId = userId.ToString(),
            PlanType = planType,
            BillingPeriod = billingPeriod,
            PlanName = plan.Name,
            Description = $"GallaRia: {plan.Name}, оплата за {periodLabel}",
            Amount = BillingPeriodCalculator.MinorToAmount(amountMinor),
            AmountMinor = amountMinor,
            Currency = "RUB",
            RecurrentAmount = BillingPeriodCalculator.MinorToAmount(amountMinor),
            RecurrentPeriod = recurrentPeriod,
            RecurrentInterval = recurrentInterval,
            MetadataJson = CloudPaymentsPaymentMetadata.BuildJson(planType, billingPeriod)
        };
    }
}
