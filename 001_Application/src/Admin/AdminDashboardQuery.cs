/*
 * Gathers the admin dashboard metrics for a chosen period: user sign-ups, subscription states,
 * payment totals, LLM token use and audio seconds, plus two seven-day daily series. GetAsync
 * awaits its queries one after another on the same context, all measured against a single `now`.
 * Subscriptions and plans are loaded fully into memory so UserSubscriptionQuery.IsActive can
 * classify them, while user, payment and usage counts and sums run in the database. MonthlyAmount
 * turns each paid active subscription into a per-month price in major units.
 */
using Application.Accounts;
using Application.Billing;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Admin;

public static class AdminDashboardQuery
{
    /// <summary>
    /// Number of calendar days in both daily series, today included.
    /// </summary>
    public const int DailyWindowDays = 7;

    public static async Task<AdminDashboardSummary> GetAsync(
        SayPlusDbContext db,
        int periodDays,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative period throws before any query runs.
        if (periodDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(periodDays), "Период должен быть больше нуля.");

        // All windows and IsActive checks share this one instant, and passing utcNow makes the
        // result repeatable.
        var now = utcNow ?? DateTime.UtcNow;
        var periodStart = now.AddDays(-periodDays);
        // Uses a literal 7 rather than DailyWindowDays or periodDays, giving a rolling 7×24h
        // window instead of calendar days.
        var sevenDaysStart = now.AddDays(-7);
        // Example: with now = the 10th at 15:00, now.Date minus 6 days is the 4th at 00:00, so the
        // series covers the 4th through the 10th.
        var dailyWindowStart = now.Date.AddDays(-(DailyWindowDays - 1));

        var totalUsers = await db.Users.CountAsync(cancellationToken);
        var newUsers7d = await db.Users.CountAsync(u => u.CreatedAt >= sevenDaysStart, cancellationToken);
        var newUsersInPeriod = await db.Users.CountAsync(u => u.CreatedAt >= periodStart, cancellationToken);
        // Counts users with no subscription row at all, whatever status any other row has.
        var usersWithoutSubscriptionRows = await db.Users
            .CountAsync(u => !db.Subscriptions.Any(s => s.UserId == u.Id), cancellationToken);
        var newUsersWithPayment = await db.Users
            .CountAsync(
                u => u.CreatedAt >= periodStart
                     && db.Payments.Any(p => p.UserId == u.Id && p.Status == PaymentStatus.Paid),
                cancellationToken);

        var subscriptions = await db.Subscriptions.ToListAsync(cancellationToken);
        var plans = await db.Plans.ToListAsync(cancellationToken);
        // GroupBy then First keeps one plan per type, so duplicate types cannot make ToDictionary
        // throw on a repeated key.
        var plansByType = plans.GroupBy(p => p.Type).ToDictionary(g => g.Key, g => g.First());

        var activeSubscriptions = subscriptions.Where(s => UserSubscriptionQuery.IsActive(s, now)).ToList();
        var paidActiveSubscriptions = activeSubscriptions.Where(s => s.PlanId != PlanType.Trial).ToList();

        var activeByPlan = paidActiveSubscriptions
            .GroupBy(s => s.PlanId)
            .OrderBy(g => g.Key)
            .Select(g => new AdminPlanCountRow(g.Key, plansByType.GetValueOrDefault(g.Key)?.Name ?? g.Key.ToString(), g.Count()))
            .ToList();

        var paidActiveByCurrency = paidActiveSubscriptions
            .GroupBy(s => s.Currency)
            .OrderBy(g => g.Key)
            .Select(g => new AdminMoneyTotal(g.Key, g.Sum(s => MonthlyAmount(s, plansByType)), g.Count()))
            .ToList();

        // A payment falls in the window by PaidAt when set, otherwise CreatedAt. Only three
        // columns are fetched, and all status counts below reuse this list.
        var recentPayments = await db.Payments
            .Where(p => (p.PaidAt ?? p.CreatedAt) >= periodStart && (p.PaidAt ?? p.CreatedAt) <= now)
            .Select(p => new { p.Status, p.AmountMinor, p.Currency })
            .ToListAsync(cancellationToken);

        var paymentTotalsByCurrency = recentPayments
            .Where(p => p.Status == PaymentStatus.Paid)
            .GroupBy(p => p.Currency)
            .OrderBy(g => g.Key)
            .Select(g => new AdminMoneyTotal(g.Key, BillingPeriodCalculator.MinorToAmount(g.Sum(p => p.AmountMinor)), g.Count()))
            .ToList();

        var paymentsSucceeded = recentPayments.Count(p => p.Status == PaymentStatus.Paid);
        var paymentsFailed = recentPayments.Count(p => p.Status == PaymentStatus.Failed);
        var paymentsRefunded = recentPayments.Count(p => p.Status == PaymentStatus.Refunded);

        var usagesQuery = db.Usages.Where(u => u.CreatedAt >= periodStart && u.CreatedAt <= now);
        // The nullable cast makes a sum over no rows come back as null, which then becomes 0.
        var tokensInPeriod = await usagesQuery.SumAsync(u => (int?)u.TotalTokens, cancellationToken) ?? 0;
        var llmCalls = await usagesQuery.CountAsync(cancellationToken);

        // Picks the five users with the most tokens in the period; the order among equal totals is
        // not fixed by the query.
        var topTokenRows = await usagesQuery
            .GroupBy(u => u.UserId)
            .Select(g => new { UserId = g.Key, Tokens = g.Sum(x => x.TotalTokens) })
            .OrderByDescending(x => x.Tokens)
            .Take(5)
            .ToListAsync(cancellationToken);

        var topIds = topTokenRows.Select(t => t.UserId).ToList();
        // Emails come from one query, and a top user with no matching row gets a null email
        // through GetValueOrDefault.
        var topEmails = await db.Users
            .Where(u => topIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Email })
            .ToDictionaryAsync(u => u.Id, u => u.Email, cancellationToken);

        var topTokenUsers = topTokenRows
            .Select(t => new AdminTopTokenUser(t.UserId, topEmails.GetValueOrDefault(t.UserId), t.Tokens))
            .ToList();

        var dailyCounts = await db.Users
            .Where(u => u.CreatedAt >= dailyWindowStart)
            .GroupBy(u => u.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Date, x => x.Count, cancellationToken);

        // Every date in the window gets a point, with 0 for days without sign-ups, so the series
        // always has DailyWindowDays entries in date order.
        var dailyNewUsers = Enumerable.Range(0, DailyWindowDays)
            .Select(offset => dailyWindowStart.AddDays(offset))
            .Select(date => new AdminDailyPoint(date, dailyCounts.GetValueOrDefault(date)))
            .ToList();

        var audioUsagesQuery = db.AudioUsages.Where(a => a.CreatedAt >= periodStart && a.CreatedAt <= now);
        var audioSeconds = await audioUsagesQuery.SumAsync(a => (double?)a.Seconds, cancellationToken) ?? 0;
        var audioCalls = await audioUsagesQuery.CountAsync(cancellationToken);

        // Audio seconds are summed per calendar day, then filled out to seven points the same way
        // as sign-ups.
        var dailyAudioSeconds = await db.AudioUsages
            .Where(a => a.CreatedAt >= dailyWindowStart)
            .GroupBy(a => a.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Seconds = g.Sum(audio => audio.Seconds) })
            .ToDictionaryAsync(item => item.Date, item => item.Seconds, cancellationToken);

        var dailyAudioUsage = Enumerable.Range(0, DailyWindowDays)
            .Select(offset => dailyWindowStart.AddDays(offset))
            .Select(date => new AdminAudioDailyPoint(date, dailyAudioSeconds.GetValueOrDefault(date)))
            .ToList();

        // These counts are per subscription row, and the expired counts use every loaded row, not
        // only the active ones.
        var activeTrialSubscriptions = activeSubscriptions.Count(s => s.PlanId == PlanType.Trial);
        var expiredTrialSubscriptions = subscriptions.Count(s => s.PlanId == PlanType.Trial && !UserSubscriptionQuery.IsActive(s, now));
        var expiredPaidSubscriptions = subscriptions.Count(s => s.PlanId != PlanType.Trial && !UserSubscriptionQuery.IsActive(s, now));
        var activePaidNoRecurring = paidActiveSubscriptions.Count(s => !s.AutoRenewEnabled);

        return new AdminDashboardSummary(
            periodDays,
            DailyWindowDays,
            totalUsers,
            newUsers7d,
            newUsersInPeriod,
            usersWithoutSubscriptionRows,
            newUsersWithPayment,
            paidActiveSubscriptions.Count,
            activeTrialSubscriptions,
            expiredTrialSubscriptions,
            expiredPaidSubscriptions,
            activePaidNoRecurring,
            activeByPlan,
            paymentTotalsByCurrency,
            paymentsSucceeded,
            paymentsFailed,
            paymentsRefunded,
            paidActiveByCurrency,
            tokensInPeriod,
            llmCalls,
            audioSeconds,
            audioCalls,
            topTokenUsers,
            dailyNewUsers,
            dailyAudioUsage);
    }

    private static decimal MonthlyAmount(Subscription subscription, IReadOnlyDictionary<PlanType, Plan> plansByType)
    {
        // A subscription whose plan type has no Plan row adds 0 to the monthly total.
        if (!plansByType.TryGetValue(subscription.PlanId, out var plan))
            return 0m;

        // A yearly subscription takes YearlyPriceMinor / 12, or PriceMinor when no yearly price is
        // set. Example: 12000 minor per year gives 1000, which becomes 10.00 below.
        var minor = subscription.BillingPeriod == BillingPeriod.Yearly
            ? (plan.YearlyPriceMinor ?? plan.PriceMinor * 12) / 12m
            : plan.PriceMinor;

        return Math.Round(minor / 100m, 2, MidpointRounding.AwayFromZero);
    }
}
