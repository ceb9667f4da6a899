/*
 * Computes an account's token quota by loading its subscription, the matching plan's token limit
 * and the token usage recorded since the subscription started. A missing or inactive subscription
 * short-circuits to a zero-usage result marked as limit reached.
 */
using Microsoft.EntityFrameworkCore;
using Data;

namespace Application.Accounts;

public static class AccountTokenQuotaQuery
{
    public static async Task<AccountTokenQuota> GetAsync(
        SayPlusDbContext db,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Usage is counted from the subscription's start date.
        var subscription = await UserSubscriptionQuery.GetAsync(db, userId, cancellationToken);

        if (subscription is null || !UserSubscriptionQuery.IsActive(subscription))
        {
            return new AccountTokenQuota(0, null, null, IsLimitReached: true);
        }

        var plan = await db.Plans.FirstOrDefaultAsync(
            p => p.Type == subscription.PlanId,
            cancellationToken);

        var usage = await AccountUsageStatsQuery.GetAsync(
            db,
            userId,
            subscription.StartedAt,
            cancellationToken);

        var limit = plan?.TokenLimit;

        // A limit of 0 means no allowance at all; a null limit never blocks, because null > 0 is
        // false.
        var limitReached = limit is 0 || limit > 0 && usage.TotalTokens >= limit.Value;

        return new AccountTokenQuota(
            usage.TotalTokens,
            limit,
            TokenQuota.RemainingPercent(usage.TotalTokens, limit),
            limitReached);
    }
}
