/*
 * Builds an account profile from the user's subscription, its plan row, usage since the
 * subscription started and the audio-seconds quota. A missing or inactive subscription
 * short-circuits to a profile built from the Free plan row, with zero usage and no expiry. On the
 * subscribed path, plan fields stay nullable: when no plan row matches, limits come back null and
 * translation is off.
 */
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Accounts;

public static class AccountProfileQuery
{
    public const string NoSubscriptionPlanName = "Не оформлена";
    public const string FreePlanName = "Бесплатный";

    public static async Task<AccountProfile> GetAsync(SayPlusDbContext db, Guid userId, CancellationToken cancellationToken = default)
    {
        var subscription = await UserSubscriptionQuery.GetAsync(db, userId, cancellationToken);

        // An inactive subscription is handled exactly like no subscription, so the caller gets
        // free-plan limits instead of the lapsed plan's.
        if (subscription is null || !UserSubscriptionQuery.IsActive(subscription))
            return await CreateFreeProfileAsync(db, cancellationToken);

        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Type == subscription.PlanId, cancellationToken);
        var usage = await AccountUsageStatsQuery.GetAsync(db, userId, subscription.StartedAt, cancellationToken);
        var audioQuota = await AudioSecondsQuotaQuery.GetAsync(db, userId, cancellationToken);

        // With no matching plan row the name falls back to the enum member name, e.g.
        // PlanType.Trial gives "Trial".
        var planName = plan?.Name ?? subscription.PlanId.ToString();
        bool? autoRenewEnabled = null;
        BillingPeriod? billingPeriod = null;

        // Renewal and billing period are only shown for a plan other than Trial; for a trial both
        // stay null.
        if (subscription.PlanId != PlanType.Trial)
        {
            autoRenewEnabled = subscription.AutoRenewEnabled;
            billingPeriod = subscription.BillingPeriod;
        }

        return new AccountProfile(
            DisplayPlanType: subscription.PlanId,
            PlanName: planName,
            SubscriptionExpiresAt: subscription.ExpiresAt,
            SubscriptionActive: true,
            SmartEditCount: usage.SmartEditCount,
            SmartEditLimit: plan?.SmartEditLimit,
            TotalTokens: usage.TotalTokens,
            TokenLimit: plan?.TokenLimit,
            RemainingPercent: TokenQuota.RemainingPercent(usage.TotalTokens, plan?.TokenLimit),
            AllowsTranslation: plan?.AllowsTranslation ?? false,
            AutoRenewEnabled: autoRenewEnabled,
            BillingPeriod: billingPeriod,
            AudioSecondsUsed: audioQuota.UsedSeconds,
            AudioSecondsLimit: audioQuota.LimitSeconds,
            AudioSecondsRemainingPercent: audioQuota.RemainingPercent);
    }

    private static async Task<AccountProfile> CreateFreeProfileAsync(SayPlusDbContext db, CancellationToken cancellationToken)
    {
        var freePlan = await db.Plans.FirstOrDefaultAsync(p => p.Type == PlanType.Free, cancellationToken);
        // A missing Free plan row or a blank name both fall back to FreePlanName.
        var planName = string.IsNullOrWhiteSpace(freePlan?.Name) ? FreePlanName : freePlan!.Name;

        return new AccountProfile(
            DisplayPlanType: PlanType.Free,
            PlanName: planName,
            SubscriptionExpiresAt: null,
            SubscriptionActive: false,
            SmartEditCount: 0,
            SmartEditLimit: freePlan?.SmartEditLimit ?? 0,
            TotalTokens: 0,
            TokenLimit: freePlan?.TokenLimit ?? 0,
            RemainingPercent: null,
            AllowsTranslation: false,
            AutoRenewEnabled: null,
            BillingPeriod: null,
            AudioSecondsUsed: 0,
            AudioSecondsLimit: freePlan?.AudioSecondsLimit ?? 0);
    }
}

/// <summary>
/// The three audio members have defaults, so callers may leave them out; used seconds then default
/// to 0 and the limit and percent to null.
/// </summary>
public sealed record AccountProfile(
    PlanType? DisplayPlanType,
    string PlanName,
    DateTime? SubscriptionExpiresAt,
    bool SubscriptionActive,
    int SmartEditCount,
    int? SmartEditLimit,
    int TotalTokens,
    int? TokenLimit,
    int? RemainingPercent,
    bool AllowsTranslation,
    bool? AutoRenewEnabled,
    BillingPeriod? BillingPeriod,
    double AudioSecondsUsed = 0,
    int? AudioSecondsLimit = null,
    int? AudioSecondsRemainingPercent = null);
