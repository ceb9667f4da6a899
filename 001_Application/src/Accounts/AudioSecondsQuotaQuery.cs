/*
 * Computes an account's audio-seconds quota from its subscription, the matching plan's seconds
 * limit and the audio usage summed since the subscription started. A missing or inactive
 * subscription returns zero usage with the limit marked as reached.
 */
using Microsoft.EntityFrameworkCore;
using Data;

namespace Application.Accounts;

public static class AudioSecondsQuotaQuery
{
    public static async Task<AudioSecondsQuota> GetAsync(
        SayPlusDbContext db,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Usage is counted from the subscription's start date.
        var subscription = await UserSubscriptionQuery.GetAsync(db, userId, cancellationToken);

        if (subscription is null || !UserSubscriptionQuery.IsActive(subscription))
        {
            return new AudioSecondsQuota(0, null, null, IsLimitReached: true);
        }

        var plan = await db.Plans.FirstOrDefaultAsync(
            p => p.Type == subscription.PlanId,
            cancellationToken);

        var used = await db.AudioUsages
            .Where(usage => usage.UserId == userId && usage.CreatedAt >= subscription.StartedAt)
            .SumAsync(usage => (double?)usage.Seconds, cancellationToken) ?? 0;

        var limit = plan?.AudioSecondsLimit;

        // A limit of 0 blocks immediately; a null limit never does, because null > 0 is false.
        var limitReached = limit is 0 || limit > 0 && used >= limit.Value;

        return new AudioSecondsQuota(used, limit, RemainingPercent(used, limit), limitReached);
    }

    public static int? RemainingPercent(double used, int? limit)
    {
        if (limit is null or <= 0)
        {
            return null;
        }

        // Example: limit 600 and 150 seconds used gives round(75.0) = 75; usage beyond the limit
        // clamps to 0.
        return (int)Math.Clamp(Math.Round(100.0 * (limit.Value - used) / limit.Value), 0, 100);
    }
}
