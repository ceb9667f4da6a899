/*
 * Turns off auto-renewal for a user's active paid subscription. The subscription is looked up
 * through UserSubscriptionQuery and checked for an earlier cancellation and for a provider
 * subscription id, then cancelled with the payment provider. The local flags are changed and saved
 * only after the provider reports success. Access is not cut short: every result that has a
 * subscription reports its ExpiresAt as the date access lasts until.
 */
using Application.Accounts;
using Data;
using Domain;

namespace Application.Billing;

/// <summary>
/// ErrorMessage is set for the missing-id, not-configured and provider-error outcomes.
/// AccessUntilUtc is null only when no active paid subscription exists.
/// </summary>
public sealed record SubscriptionCancelResult(
    SubscriptionCancelStatus Status,
    DateTime? AccessUntilUtc,
    string? ErrorMessage);

/// <summary>
/// Отключение автопродления подписки в CloudPayments и локальной БД.
/// </summary>
public sealed class SubscriptionCancelService
{
    private readonly SayPlusDbContext _db;
    private readonly ICloudPaymentsSubscriptionsClient _cloudPaymentsClient;

    public SubscriptionCancelService(
        SayPlusDbContext db,
        ICloudPaymentsSubscriptionsClient cloudPaymentsClient)
    {
        _db = db;
        _cloudPaymentsClient = cloudPaymentsClient;
    }

    public async Task<SubscriptionCancelResult> CancelAutoRenewAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        var subscription = await FindActivePaidSubscriptionAsync(userId, cancellationToken);

        if (subscription == null)
        {
            return new SubscriptionCancelResult(SubscriptionCancelStatus.NoActivePaidSubscription, null, null);
        }

        // A repeated cancel returns AlreadyCancelled without calling the provider again.
        if (!subscription.AutoRenewEnabled)
        {
            return new SubscriptionCancelResult(SubscriptionCancelStatus.AlreadyCancelled, subscription.ExpiresAt, null);
        }

        if (string.IsNullOrWhiteSpace(subscription.ProviderSubscriptionId))
        {
            return new SubscriptionCancelResult(
                SubscriptionCancelStatus.MissingProviderSubscriptionId,
                subscription.ExpiresAt,
                "Не удалось найти подписку у платёжного провайдера. Напишите на support@helpdesk.example.");
        }

        var cloudPaymentsResult = await _cloudPaymentsClient.CancelSubscriptionAsync(
            subscription.ProviderSubscriptionId,
            cancellationToken);

        // IsConfigured is checked before Success, so an unconfigured provider gets its own status
        // instead of a generic provider error.
        if (!cloudPaymentsResult.IsConfigured)
        {
            return new SubscriptionCancelResult(
                SubscriptionCancelStatus.PaymentProviderNotConfigured,
                subscription.ExpiresAt,
                "Платёжный сервис не настроен. Напишите на support@helpdesk.example.");
        }

        // The provider's own message is passed on when present, and a fixed fallback text is used
        // otherwise. The local subscription stays unchanged.
        if (!cloudPaymentsResult.Success)
        {
            return new SubscriptionCancelResult(
                SubscriptionCancelStatus.ProviderError,
                subscription.ExpiresAt,
                string.IsNullOrWhiteSpace(cloudPaymentsResult.Message)
                    ? "Не удалось отключить автопродление. Напишите на support@helpdesk.example."
                    : cloudPaymentsResult.Message);
        }

        // ExpiresAt is left as it is, so the user keeps access until the paid period ends.
        subscription.AutoRenewEnabled = false;
        subscription.AutoRenewCanceledAt = DateTime.UtcNow;
        subscription.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);

        return new SubscriptionCancelResult(SubscriptionCancelStatus.Success, subscription.ExpiresAt, null);
    }

    /// <summary>
    /// Public wrapper over the same active-paid lookup that the cancel flow uses.
    /// </summary>
    public Task<Subscription?> FindActivePaidSubscriptionForUserAsync(
        Guid userId,
        CancellationToken cancellationToken = default) =>
        FindActivePaidSubscriptionAsync(userId, cancellationToken);

    private async Task<Subscription?> FindActivePaidSubscriptionAsync(
        Guid userId,
        CancellationToken cancellationToken)
    {
        var subscription = await UserSubscriptionQuery.GetAsync(_db, userId, cancellationToken);

        return subscription != null && UserSubscriptionQuery.IsActivePaid(subscription)
            ? subscription
            : null;
    }
}
