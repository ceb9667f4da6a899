/*
 * Applies a paid payment to the user's subscription. It finds the subscription by provider
 * subscription id or by user, and creates one if none exists. Otherwise it rewrites plan, period,
 * currency and provider, moves the expiry, and then links the payment to the subscription. Nothing
 * is saved here, so the caller's SaveChangesAsync must persist the subscription and payment
 * changes.
 */
using Application.Accounts;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Billing;

/// <summary>
/// Продление подписки после успешной оплаты.
/// </summary>
public sealed class SubscriptionBillingService
{
    private readonly SayPlusDbContext _db;

    public SubscriptionBillingService(SayPlusDbContext db) => _db = db;

    public async Task<Subscription> ApplyPaidPaymentAsync(
        Payment payment,
        PaymentProvider provider,
        string? providerSubscriptionId,
        CancellationToken cancellationToken = default)
    {
        var subscription = await UpsertSubscriptionAsync(
            payment.UserId,
            payment,
            provider,
            providerSubscriptionId,
            cancellationToken);

        payment.SubscriptionId = subscription.Id;

        return subscription;
    }

    private async Task<Subscription> UpsertSubscriptionAsync(
        Guid userId,
        Payment payment,
        PaymentProvider provider,
        string? providerSubscriptionId,
        CancellationToken cancellationToken)
    {
        Subscription? subscription = null;

        if (!string.IsNullOrEmpty(providerSubscriptionId))
        {
            subscription = await _db.Subscriptions.FirstOrDefaultAsync(
                s => s.ProviderSubscriptionId == providerSubscriptionId,
                cancellationToken);

            // A provider id that belongs to another user is ignored, and the lookup falls back to
            // this user's own subscription.
            if (subscription != null && subscription.UserId != userId)
                subscription = null;
        }

        subscription ??= await UserSubscriptionQuery.GetAsync(_db, userId, cancellationToken);

        var now = DateTime.UtcNow;
        var period = payment.BillingPeriod;

        if (subscription == null)
        {
            subscription = new Subscription
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                PlanId = payment.PlanId,
                BillingPeriod = period,
                Currency = payment.Currency,
                StartedAt = now,
                ExpiresAt = BillingPeriodCalculator.AddPeriod(now, period),
                AutoRenewEnabled = true,
                Provider = provider,
                ProviderSubscriptionId = providerSubscriptionId,
                CreatedAt = now
            };

            _db.Subscriptions.Add(subscription);

            return subscription;
        }

        // This is computed before PlanId is overwritten below, because after that the old plan is
        // gone.
        var startedFromFree = subscription.PlanId == PlanType.Free && payment.PlanId != PlanType.Free;

        var expired = !UserSubscriptionQuery.IsActive(subscription, now);

        subscription.PlanId = payment.PlanId;
        subscription.BillingPeriod = period;
        subscription.Currency = payment.Currency;
        subscription.AutoRenewEnabled = true;
        // Paying again clears any earlier cancellation and turns auto-renew back on.
        subscription.AutoRenewCanceledAt = null;
        subscription.CanceledAt = null;
        subscription.Provider = provider;

        // An empty provider id keeps the one already stored.
        if (!string.IsNullOrEmpty(providerSubscriptionId))
            subscription.ProviderSubscriptionId = providerSubscriptionId;

        // Moving off Free, or renewing after expiry, starts a fresh period from now.
        if (startedFromFree || expired)
        {
            subscription.StartedAt = now;
            subscription.ExpiresAt = BillingPeriodCalculator.AddPeriod(now, period);
        }
        else
        {
            // Otherwise the remaining time is kept. A subscription with 10 days left that gets a
            // one-month payment expires one month after its old expiry, not one month after now.
            var baseDate = subscription.ExpiresAt > now ? subscription.ExpiresAt : now;
            subscription.ExpiresAt = BillingPeriodCalculator.AddPeriod(baseDate, period);
        }

        subscription.UpdatedAt = now;

        return subscription;
    }
}
