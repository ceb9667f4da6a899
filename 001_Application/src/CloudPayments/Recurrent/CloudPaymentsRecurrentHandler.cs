/*
 * Reconciles a CloudPayments Recurrent notification with a stored Subscription. It looks the row
 * up by provider subscription Id, or falls back to the AccountId user's CloudPayments subscription
 * and links it. It rejects rows owned by a different user, then lets ApplyStatusChange mutate the
 * tracked entity. SaveChangesAsync runs only when the status changed a field or a link was made,
 * and every path returns the same Registered code.
 */
using Application.Accounts;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;

namespace Application.CloudPayments.Recurrent;

/// <summary>
/// Mirrors CloudPayments Recurrent notifications into Subscription.AutoRenewEnabled /
/// AutoRenewCanceledAt only. Non-billing amendments (no CP subscription Id, unknown
/// subscription) still return code 0 — never blocks CP.
///
/// When no subscription matches the CP Id but AccountId names a user whose subscription
/// is a CloudPayments one, links that row to the CP Id, then applies Status Cancelled or
/// Active. Active restores auto-renew (clears AutoRenewCanceledAt).
/// </summary>
public class CloudPaymentsRecurrentHandler : IRequestHandler<CloudPaymentsRecurrentCommand, CloudPaymentsRecurrentResult>
{
    private readonly SayPlusDbContext _db;
    private readonly ILogger<CloudPaymentsRecurrentHandler> _logger;

    public CloudPaymentsRecurrentHandler(SayPlusDbContext db, ILogger<CloudPaymentsRecurrentHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<CloudPaymentsRecurrentResult> Handle(CloudPaymentsRecurrentCommand command, CancellationToken cancellationToken)
    {
        var input = command.Input;

        // Without an Id there is nothing to match or link, so the handler returns before touching
        // the database.
        if (string.IsNullOrWhiteSpace(input.ProviderSubscriptionId))
        {
            _logger.LogWarning("Recurrent no-op: subscription Id is missing");
            return Registered();
        }

        var subscription = await _db.Subscriptions
            .FirstOrDefaultAsync(s => s.ProviderSubscriptionId == input.ProviderSubscriptionId, cancellationToken);

        // Records a link so the row is still saved when the status itself changes nothing.
        var linkedProviderSubscriptionId = false;
        if (subscription == null
            && input.AccountId != null
            && Guid.TryParse(input.AccountId, out var linkUserId))
        {
            subscription = await UserSubscriptionQuery.GetAsync(_db, linkUserId, cancellationToken);
            // A subscription from another provider is discarded rather than relinked, which leads
            // to the not-found no-op below.
            if (subscription != null
                && subscription.Provider == PaymentProvider.CloudPayments)
            {
                if (subscription.ProviderSubscriptionId != input.ProviderSubscriptionId)
                {
                    subscription.ProviderSubscriptionId = input.ProviderSubscriptionId;
                    linkedProviderSubscriptionId = true;
                }
            }
            else
            {
                subscription = null;
            }
        }

        if (subscription == null)
        {
            _logger.LogWarning(
                "Recurrent no-op: subscription not found for CP Id {ProviderSubscriptionId}",
                input.ProviderSubscriptionId);
            return Registered();
        }

        // A null or non-Guid AccountId skips this check. On a mismatch the method returns before
        // SaveChangesAsync, so a link assigned above is not saved here.
        if (input.AccountId != null
            && Guid.TryParse(input.AccountId, out var accountUserId)
            && accountUserId != subscription.UserId)
        {
            _logger.LogWarning(
                "Recurrent no-op: AccountId mismatch for CP Id {ProviderSubscriptionId}",
                input.ProviderSubscriptionId);
            return Registered();
        }

        var anyMirrorChanged = ApplyStatusChange(subscription, input.Status);
        if (!anyMirrorChanged && !linkedProviderSubscriptionId)
        {
            // Supported statuses that needed no change return silently; only unrecognised ones are
            // logged.
            if (!CloudPaymentsRecurrentStatus.IsCancelled(input.Status)
                && !CloudPaymentsRecurrentStatus.IsActive(input.Status))
            {
                _logger.LogInformation(
                    "Recurrent no-op: unsupported status {Status} for CP Id {ProviderSubscriptionId}",
                    input.Status,
                    input.ProviderSubscriptionId);
            }

            return Registered();
        }

        // UpdatedAt moves only when something is written, so repeated identical notifications
        // leave it unchanged.
        subscription.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);

        return Registered();
    }

    /// <returns>True when the row needed a write.</returns>
    private static bool ApplyStatusChange(Subscription subscription, string? status)
    {
        // Cancel checks run first, and IsActive needs the exact word "Active", so no status
        // matches both. Example: "Cancelled" on a row with AutoRenewEnabled true sets it false,
        // stamps AutoRenewCanceledAt with now and returns true.
        if (CloudPaymentsRecurrentStatus.IsCancelled(status))
        {
            if (!subscription.AutoRenewEnabled && subscription.AutoRenewCanceledAt != null)
            {
                return false;
            }

            subscription.AutoRenewEnabled = false;
            // ??= keeps an earlier cancel time. A row with auto-renew still on but a timestamp
            // already set keeps that timestamp.
            subscription.AutoRenewCanceledAt ??= DateTime.UtcNow;
            return true;
        }

        if (CloudPaymentsRecurrentStatus.IsActive(status))
        {
            if (subscription.AutoRenewEnabled && subscription.AutoRenewCanceledAt == null)
            {
                return false;
            }

            subscription.AutoRenewEnabled = true;
            subscription.AutoRenewCanceledAt = null;
            return true;
        }

        // A null or unrecognised status leaves the row untouched.
        return false;
    }

    private static CloudPaymentsRecurrentResult Registered() => new(CloudPaymentsRecurrentCodes.Registered);
}
