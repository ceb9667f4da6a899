using Desktop.Helpers;
using Desktop.Models;

namespace Desktop.Services;

/// <summary>
/// Access rules on the cached subscription. Active follows the server: the subscription runs until
/// its expiry, and the server sends no expiry for a user without one.
/// </summary>
public static class SubscriptionAccessPolicy
{
    public static bool IsActive(SubscriptionCache cache, DateTime? utcNow = null)
    {
        return cache.ExpiresAtUtc is { } expiresAt && expiresAt > (utcNow ?? DateTime.UtcNow);
    }

    /// <summary>
    /// A signed-in user without an active subscription dictates in free mode: Quick only, a few
    /// phrases a day.
    /// </summary>
    public static bool IsFreeMode(bool isAuthenticated, SubscriptionCache cache)
    {
        return isAuthenticated && !IsActive(cache);
    }

    /// <summary>
    /// Null while the subscription is active or free phrases remain today. Otherwise an expired
    /// subscription gives TrialExpired or Blocked by its plan, and a free user gets FreeDailyLimit.
    /// </summary>
    public static PaywallReason? GetBlockReason(bool isAuthenticated, SubscriptionCache cache, int freeRemaining)
    {
        if (IsActive(cache) || freeRemaining > 0)
            return null;

        if (!isAuthenticated)
            return PaywallReason.Blocked;

        if (cache.ExpiresAtUtc != null)
            return PaywallScenario.IsTrialPlanName(cache.PlanName) ? PaywallReason.TrialExpired : PaywallReason.Blocked;

        return PaywallReason.FreeDailyLimit;
    }
}
