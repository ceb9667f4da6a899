/*
 * Totals an account's usage records created on or after a period start, returning both the record
 * count and the summed tokens.
 */
using Microsoft.EntityFrameworkCore;
using Data;

namespace Application.Accounts;

public static class AccountUsageStatsQuery
{
    public static async Task<AccountUsageStats> GetAsync(
        SayPlusDbContext db,
        Guid userId,
        DateTime? periodStart,
        CancellationToken cancellationToken)
    {
        if (periodStart is null)
        {
            return new AccountUsageStats(SmartEditCount: 0, TotalTokens: 0);
        }

        var usages = db.Usages.Where(u => u.UserId == userId && u.CreatedAt >= periodStart.Value);

        var smartEditCount = await usages.CountAsync(cancellationToken);

        // The nullable cast and ?? 0 make a period with no records yield 0 tokens.
        var totalTokens = await usages
            .SumAsync(u => (int?)u.TotalTokens, cancellationToken) ?? 0;

        return new AccountUsageStats(smartEditCount, totalTokens);
    }
}
