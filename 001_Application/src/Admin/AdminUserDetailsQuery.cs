/*
 * Builds one user's admin detail record from the database, or returns null when no user has the
 * id. It reads the user, their subscription and the plan list, then derives usage, audio, payment
 * and daily-token sections from them. The plan dictionary is loaded once and serves both the
 * subscription and each payment row's plan name. Usage and audio totals count only records since
 * the subscription started, or all records when there is none. Money totals are computed in memory
 * from the user's paid payments.
 */
using Application.Accounts;
using Application.Billing;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Admin;

// Account-detail query for the Admin → Users drill-down: user, subscription, plan, usage totals,
// recent payments, money totals and a two-week window of daily tokens. Money totals are grouped
// per currency so amounts in different currencies are never summed together.
public static class AdminUserDetailsQuery
{
    /// <summary>
    /// Caps the payment rows returned, newest first by paid-or-created time; money totals are not
    /// limited by it.
    /// </summary>
    public const int PaymentHistoryLimit = 20;
    /// <summary>
    /// Length of the daily token series, which includes today.
    /// </summary>
    public const int DailyWindowDays = 14;

    public static async Task<AdminUserDetails?> GetAsync(
        SayPlusDbContext db,
        Guid userId,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // A caller-supplied instant fixes the 30-day window, the daily window and the subscription
        // status, so results can be reproduced.
        var now = utcNow ?? DateTime.UtcNow;

        var user = await db.Users
            .Where(candidate => candidate.Id == userId)
            .Select(candidate => new
            {
                candidate.Id,
                candidate.Email,
                candidate.CreatedAt,
                candidate.LockoutEnd,
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (user is null)
        {
            return null;
        }

        // A null subscription leaves plan, limits and subscription info null, and usage is then
        // counted over the user's whole history.
        var subscription = await db.Subscriptions
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        // Keying by Type and keeping the first plan per group avoids the exception ToDictionary
        // throws on a duplicate key; lookups use a subscription's or payment's PlanId.
        var plansByType = (await db.Plans.ToListAsync(cancellationToken))
            .GroupBy(candidate => candidate.Type)
            .ToDictionary(group => group.Key, group => group.First());

        var plan = subscription is null ? null : plansByType.GetValueOrDefault(subscription.PlanId);

        // The query stays unexecuted, so the optional start filter is appended before both the sum
        // and the count run against it.
        var usagesForPeriod = db.Usages.Where(usage => usage.UserId == userId);
        if (subscription is not null)
        {
            usagesForPeriod = usagesForPeriod.Where(usage => usage.CreatedAt >= subscription.StartedAt);
        }

        // Casting to int? makes the sum null rather than failing when no rows match, and null
        // becomes 0.
        var tokensUsed = await usagesForPeriod.SumAsync(usage => (int?)usage.TotalTokens, cancellationToken) ?? 0;
        var requestCount = await usagesForPeriod.CountAsync(cancellationToken);
        // No subscription filter here, so this is the latest usage ever recorded for the user.
        var lastUsedAt = await db.Usages
            .Where(usage => usage.UserId == userId)
            .OrderByDescending(usage => usage.CreatedAt)
            .Select(usage => (DateTime?)usage.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        var audioUsagesForPeriod = db.AudioUsages.Where(audio => audio.UserId == userId);
        if (subscription is not null)
        {
            audioUsagesForPeriod = audioUsagesForPeriod.Where(audio => audio.CreatedAt >= subscription.StartedAt);
        }

        // Same nullable cast as the token sum, so no audio rows give 0 seconds.
        var audioUsedSeconds = await audioUsagesForPeriod.SumAsync(audio => (double?)audio.Seconds, cancellationToken) ?? 0;
        var audio = new AdminAudioStats(
            audioUsedSeconds,
            plan?.AudioSecondsLimit,
            AudioSecondsQuotaQuery.RemainingPercent(audioUsedSeconds, plan?.AudioSecondsLimit));

        var subscriptionInfo = subscription is null
            ? null
            : new AdminUserSubscriptionInfo(
                subscription.PlanId,
                plan?.Name ?? subscription.PlanId.ToString(),
                subscription.BillingPeriod,
                subscription.Currency,
                subscription.StartedAt,
                subscription.ExpiresAt,
                ResolveStatus(subscription, now),
                subscription.AutoRenewEnabled,
                subscription.AutoRenewCanceledAt,
                subscription.CanceledAt,
                subscription.Provider,
                subscription.ProviderSubscriptionId,
                plan?.TokenLimit,
                plan?.SmartEditLimit);

        // Unpaid payments have no PaidAt, so they sort by their creation time.
        var payments = await db.Payments
            .Where(payment => payment.UserId == userId)
            .OrderByDescending(payment => payment.PaidAt ?? payment.CreatedAt)
            .Take(PaymentHistoryLimit)
            .Select(payment => new
            {
                payment.PaidAt,
                payment.CreatedAt,
                payment.AmountMinor,
                payment.Currency,
                payment.PlanId,
                payment.BillingPeriod,
                payment.Status,
                payment.ProviderPaymentId,
            })
            .ToListAsync(cancellationToken);

        // Plan names are resolved in memory because the dictionary is local data, not part of the
        // database query.
        var paymentRows = payments
            .Select(payment => new AdminUserPaymentRow(
                payment.PaidAt ?? payment.CreatedAt,
                payment.AmountMinor,
                payment.Currency,
                payment.PlanId,
                plansByType.GetValueOrDefault(payment.PlanId)?.Name ?? payment.PlanId.ToString(),
                payment.BillingPeriod,
                payment.Status,
                payment.ProviderPaymentId))
            .ToList();

        // Loads every paid payment, not just the capped history, and the 30-day subset is filtered
        // in memory from this same list.
        var allSucceeded = await db.Payments
            .Where(payment => payment.UserId == userId && payment.Status == PaymentStatus.Paid)
            .Select(payment => new { payment.AmountMinor, payment.Currency, OccurredAt = payment.PaidAt ?? payment.CreatedAt })
            .ToListAsync(cancellationToken);

        var moneyTotalAllTime = ToMoneyTotals(allSucceeded.Select(payment => (payment.AmountMinor, payment.Currency)));

        // A rolling window of 30 days back from now to the same time of day, not 30 calendar
        // dates.
        var last30DaysStart = now.AddDays(-30);
        var last30Days = allSucceeded
            .Where(payment => payment.OccurredAt >= last30DaysStart)
            .ToList();
        var moneyTotalLast30Days = ToMoneyTotals(last30Days.Select(payment => (payment.AmountMinor, payment.Currency)));

        // With 14 days, the start is midnight 13 days before today, so the dates run from that day
        // through today.
        var dailyStart = now.Date.AddDays(-(DailyWindowDays - 1));
        // Grouping by the date part gives midnight keys that match the dates produced by
        // dailyStart.AddDays below.
        var dailyGroups = await db.Usages
            .Where(usage => usage.UserId == userId && usage.CreatedAt >= dailyStart)
            .GroupBy(usage => usage.CreatedAt.Date)
            .Select(group => new { Date = group.Key, Tokens = group.Sum(usage => usage.TotalTokens) })
            .ToDictionaryAsync(item => item.Date, item => item.Tokens, cancellationToken);

        // Days with no usage get 0 from GetValueOrDefault, so the series always has exactly
        // DailyWindowDays points.
        var dailyTokens = Enumerable.Range(0, DailyWindowDays)
            .Select(offset => dailyStart.AddDays(offset))
            .Select(date => new AdminTokenDailyPoint(date, dailyGroups.GetValueOrDefault(date)))
            .ToList();

        return new AdminUserDetails(
            user.Id,
            user.Email ?? string.Empty,
            user.CreatedAt,
            lastUsedAt,
            user.LockoutEnd is not null && user.LockoutEnd > DateTimeOffset.UtcNow,
            user.LockoutEnd,
            subscriptionInfo,
            new AdminUserTokenStats(tokensUsed, plan?.TokenLimit, requestCount, lastUsedAt),
            audio,
            paymentRows,
            moneyTotalAllTime,
            moneyTotalLast30Days,
            dailyTokens);
    }

    // One total per currency code, ordered by code, with the number of payments in it.
    static IReadOnlyList<AdminMoneyTotal> ToMoneyTotals(IEnumerable<(int AmountMinor, string Currency)> payments) => payments
            .GroupBy(payment => payment.Currency)
            .OrderBy(group => group.Key)
            .Select(group => new AdminMoneyTotal(
                group.Key,
                BillingPeriodCalculator.MinorToAmount(group.Sum(payment => payment.AmountMinor)),
                group.Count()))
            .ToList();

    /// <summary>
    /// Any plan other than Trial counts as paid; IsActive at the given instant picks active or
    /// expired, so an expired trial gives ExpiredTrial.
    /// </summary>
    static AdminUserStatus ResolveStatus(Subscription subscription, DateTime now)
    {
        if (!UserSubscriptionQuery.IsActive(subscription, now))
        {
            return subscription.PlanId != PlanType.Trial
                ? AdminUserStatus.ExpiredPaid
                : AdminUserStatus.ExpiredTrial;
        }

        return subscription.PlanId != PlanType.Trial
            ? AdminUserStatus.ActivePaid
            : AdminUserStatus.ActiveTrial;
    }
}
