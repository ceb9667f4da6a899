/*
 * Reports a user's smart-edit count, limit and whether the limit is reached. No active
 * subscription counts as reached with a null limit; otherwise usage since the subscription started
 * is compared against the plan's limit.
 */
using Data;
using Microsoft.EntityFrameworkCore;

namespace Application.Accounts;

public sealed record AccountSmartEditQuota(
    int SmartEditCount,
    int? SmartEditLimit,
    bool IsLimitReached);

public static class AccountSmartEditQuotaQuery
{
    public static async Task<AccountSmartEditQuota> GetAsync(SayPlusDbContext db, Guid userId, CancellationToken cancellationToken)
    {
        var subscription = await UserSubscriptionQuery.GetAsync(db, userId, cancellationToken);

        if (subscription is null || !UserSubscriptionQuery.IsActive(subscription))
            return new AccountSmartEditQuota(0, null, IsLimitReached: true);

        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Type == subscription.PlanId, cancellationToken);
        var usage = await AccountUsageStatsQuery.GetAsync(db, userId, subscription.StartedAt, cancellationToken);

        var limit = plan?.SmartEditLimit;
        // A null limit means unlimited, so never reached; 0 means always reached; e.g. limit 10
        // with 10 edits used gives true.
        var reached = limit switch
        {
            null => false,
            0 => true,
            > 0 => usage.SmartEditCount >= limit.Value,
            _ => false
        };

        return new AccountSmartEditQuota(usage.SmartEditCount, limit, reached);
    }
}
