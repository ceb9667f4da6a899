/*
 * Tests how the subscription service decides whether dictation is blocked, when it asks the server
 * again, and the trial reminder shown once a day. Most tests build the service from delegates.
 * These are a server call that counts itself and returns a scripted account or null, load, save,
 * clear and sync-time accessors over the _cache field, and a fixed count of free phrases left. The
 * reminder test instead uses the real settings store on its own registry key, with a client aimed
 * at an unreachable local address.
 */
using Desktop.Helpers;
using Desktop.Models;
using Desktop.Services;
using Xunit;

namespace Desktop.Tests;

public sealed class SubscriptionServiceTests : IDisposable
{
    private readonly TestRegistry _registry = new();
    /// <summary>
    /// The unsynced cache has no expiry, sync time, plan or percent, and the clear delegate resets
    /// _cache to it.
    /// </summary>
    private static readonly SubscriptionCache Unsynced = new(null, null, null, false, null);
    private SubscriptionCache _cache = Unsynced;
    private int _serverCalls;

    private SubscriptionService Create(Func<SayPlusApiClient.AccountInfo?> server, int freeRemaining = 0) =>
        new(
            _ =>
            {
                _serverCalls++;
                return Task.FromResult(server());
            },
            () => true,
            () => _cache,
            cache => _cache = cache,
            () => _cache = Unsynced,
            () => _cache.SyncedAtUtc,
            () => freeRemaining);

    /// <summary>
    /// Expiry is given in days from now; null means no expiry date.
    /// </summary>
    private static SubscriptionCache Synced(int? expiresInDays, string plan) =>
        new(expiresInDays is { } days ? DateTime.UtcNow.AddDays(days) : null, DateTime.UtcNow, plan, false, null);

    private static SayPlusApiClient.AccountInfo Account(int? expiresInDays, string plan) =>
        new() { PlanName = plan, SubscriptionExpiresAt = expiresInDays is { } days ? DateTime.UtcNow.AddDays(days) : null };

    /// <summary>
    /// A paid plan expiring in 5 days is not blocked. A free plan is blocked only when no free
    /// phrases remain. An expired "Пробный" plan reports TrialExpired, and an expired paid plan
    /// reports Blocked.
    /// </summary>
    [Theory]
    [InlineData(5, "Стандарт", 0, null)]
    [InlineData(null, "Бесплатный", 3, null)]
    [InlineData(null, "Бесплатный", 0, PaywallReason.FreeDailyLimit)]
    [InlineData(-1, "Пробный", 0, PaywallReason.TrialExpired)]
    [InlineData(-1, "Стандарт", 0, PaywallReason.Blocked)]
    public void GetBlockReason_FollowsCachedSubscriptionAndFreePhrases(int? expiresInDays, string plan, int freeRemaining, PaywallReason? expected)
    {
        _cache = Synced(expiresInDays, plan);
        var service = Create(() => null, freeRemaining);

        Assert.Equal(expected, service.GetBlockReason());
    }

    [Fact]
    public async Task BlockedStart_RefreshesFromServer_AndUnblocksAfterPurchase()
    {
        _cache = Synced(null, "Бесплатный");
        var service = Create(() => Account(30, "Стандарт"));

        // The free-plan cache blocks at first, and the server returns a 30-day paid account, which
        // is saved. The result is then unblocked, with the server tried and no failure reported,
        // and the cache holds the new plan.
        var result = await service.GetBlockReasonAfterRefreshAsync(attemptServerRefresh: true);

        Assert.Equal(new SubscriptionBlockCheckResult(null, true, false), result);
        Assert.True(service.IsActive());
        Assert.Equal("Стандарт", _cache.PlanName);
    }

    [Fact]
    public async Task StillBlockedAfterRefresh_SkipsServerDuringCooldown()
    {
        _cache = Synced(null, "Бесплатный");
        var service = Create(() => Account(null, "Бесплатный"));

        var first = await service.GetBlockReasonAfterRefreshAsync(attemptServerRefresh: true);
        // A check right after a refresh that left the user blocked skips the server. Its second
        // field is false, and the call count stays at 1.
        var second = await service.GetBlockReasonAfterRefreshAsync(attemptServerRefresh: true);

        Assert.Equal(new SubscriptionBlockCheckResult(PaywallReason.FreeDailyLimit, true, false), first);
        Assert.Equal(new SubscriptionBlockCheckResult(PaywallReason.FreeDailyLimit, false, false), second);
        Assert.Equal(1, _serverCalls);
    }

    [Fact]
    public async Task FailedRefresh_KeepsCacheAndReportsFailure()
    {
        _cache = Synced(-1, "Пробный");
        var service = Create(() => null);

        // A null account counts as a failed refresh, so the third field is true. The block reason
        // comes from the old cache, and the plan stays unchanged.
        var result = await service.GetBlockReasonAfterRefreshAsync(attemptServerRefresh: true);

        Assert.Equal(new SubscriptionBlockCheckResult(PaywallReason.TrialExpired, true, true), result);
        Assert.Equal("Пробный", _cache.PlanName);
    }

    [Theory]
    [InlineData(1, PaywallReason.TrialDaysLeft1)]
    [InlineData(2, PaywallReason.TrialDaysLeft2)]
    [InlineData(3, null)]
    public void TrialReminder_ShowsOnceADay_UntilSignOut(int daysLeft, PaywallReason? expected)
    {
        var settings = _registry.Settings;
        // The expiry falls at noon, daysLeft days after today's UTC date. One and two days left
        // give their own reminder reasons, and three gives none.
        settings.SaveSubscriptionCache(new SubscriptionCache(
            DateTime.UtcNow.Date.AddDays(daysLeft).AddHours(12), DateTime.UtcNow, "Пробный", false, null));
        using var client = new SayPlusApiClient("http://localhost:1");
        var service = new SubscriptionService(client, settings);

        Assert.Equal(expected, service.GetReminderReason());
        if (expected is not { } reason)
            return;

        Assert.True(service.ShouldShowReminderToday(reason));
        service.MarkReminderShownToday(reason);
        Assert.False(service.ShouldShowReminderToday(reason));
        // Clear resets both the reminder mark and the cached subscription.
        service.Clear();
        Assert.True(service.ShouldShowReminderToday(reason));
        Assert.False(service.LoadCache().IsSynced);
    }

    public void Dispose() => _registry.Dispose();
}
