/*
 * Loads a user's subscription and decides whether it is active, meaning not canceled and expiring
 * after the given or current UTC time. Paid activity additionally excludes trial plans.
 */
using Domain;
using Microsoft.EntityFrameworkCore;
using Data;

namespace Application.Accounts;

public static class UserSubscriptionQuery
{
    public static Task<Subscription?> GetAsync(
        SayPlusDbContext db,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        return db.Subscriptions.FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);
    }

    public static bool IsActive(Subscription subscription, DateTime? utcNow = null)
    {
        // An expiry exactly equal to the reference time already counts as inactive.
        return subscription.CanceledAt is null
               && subscription.ExpiresAt > (utcNow ?? DateTime.UtcNow);
    }

    public static bool IsActivePaid(Subscription subscription, DateTime? utcNow = null)
    {
        return IsActive(subscription, utcNow)
               && subscription.PlanId is not PlanType.Trial;
    }
}
