/*
 * Keeps a locally cached copy of the account's subscription state and answers access questions
 * from it, leaving the actual rules to SubscriptionAccessPolicy. SyncAsync pulls the account from
 * the server and overwrites the cache. GetBlockReasonAfterRefreshAsync layers a local check, a
 * semaphore-serialized server refresh and a 60-second cooldown, so a user who is still blocked
 * does not trigger a request on every attempt. The cooldown lives only in instance fields and ends
 * early once the cache's sync timestamp moves past the one recorded when it started. The reminder
 * methods turn days-to-expiry into a reason and store the local date a reminder was shown, so it
 * appears at most once per day.
 */
using Desktop.Helpers;
using Desktop.Models;

namespace Desktop.Services;

public sealed class SubscriptionService
{
    /// <summary>
    /// How long server refreshes are suppressed after a refresh that still left the user blocked.
    /// </summary>
    private static readonly TimeSpan BlockedRefreshCooldown = TimeSpan.FromSeconds(60);

    private readonly Func<CancellationToken, Task<SayPlusApiClient.AccountInfo?>> _getAccountAsync;
    private readonly Func<bool> _isAuthenticated;
    private readonly Func<SubscriptionCache> _loadCache;
    private readonly Action<SubscriptionCache> _saveCache;
    private readonly Action _clearSubscriptionCache;
    private readonly Func<DateTime?> _loadSyncedAtUtc;
    private readonly Func<int> _freeRemaining;
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// The internal constructor keeps these no-op defaults, so nothing is persisted and
    /// ShouldShowReminderToday sees no stored date, returning true for every reminder reason.
    /// </summary>
    private Func<DateTime?> _loadReminderShownDate = static () => null;
    private Action<DateTime> _saveReminderShownDate = static _ => { };
    private Action _clearReminderShownDate = static () => { };
    /// <summary>
    /// Null means no cooldown is active; set only after a sync that still ended blocked.
    /// </summary>
    private DateTime? _blockedRefreshCooldownUntilUtc;
    /// <summary>
    /// Sync timestamp at cooldown start; a newer timestamp later ends the cooldown early.
    /// </summary>
    private DateTime? _syncedAtWhenCooldownStarted;

    public SubscriptionService(SayPlusApiClient gallaRiaApiClient, SettingsService settings)
        : this(gallaRiaApiClient, settings, null) { }

    public SubscriptionService(SayPlusApiClient gallaRiaApiClient, SettingsService settings, Func<int>? freeRemaining)
        : this(
            gallaRiaApiClient.GetAccountAsync,
            () => settings.LoadAuth().IsAuthenticated,
            settings.LoadSubscriptionCache,
            settings.SaveSubscriptionCache,
            settings.ClearSubscriptionCache,
            () => settings.LoadSubscriptionCache().SyncedAtUtc,
            freeRemaining)
    {
        // Only this constructor wires reminder persistence to settings.
        _loadReminderShownDate = settings.LoadReminderShownDate;
        _saveReminderShownDate = settings.SaveReminderShownDate;
        _clearReminderShownDate = settings.ClearReminderShownDate;
    }

    internal SubscriptionService(
        Func<CancellationToken, Task<SayPlusApiClient.AccountInfo?>> getAccountAsync,
        Func<bool> isAuthenticated,
        Func<SubscriptionCache> loadCache,
        Action<SubscriptionCache> saveCache,
        Action clearSubscriptionCache,
        Func<DateTime?> loadSyncedAtUtc,
        Func<int>? freeRemaining = null)
    {
        _getAccountAsync = getAccountAsync;
        _isAuthenticated = isAuthenticated;
        _loadCache = loadCache;
        _saveCache = saveCache;
        _clearSubscriptionCache = clearSubscriptionCache;
        _loadSyncedAtUtc = loadSyncedAtUtc;
        // Without a counter, zero free uses remain for the block-reason check.
        _freeRemaining = freeRemaining ?? (static () => 0);
    }

    public async Task<SayPlusApiClient.AccountInfo?> SyncAsync(CancellationToken cancellationToken = default)
    {
        // A null account leaves the cache untouched, and the caller reads null as a failed sync.
        var account = await _getAccountAsync(cancellationToken);
        if (account == null)
            return null;

        // SyncedAtUtc is set to now, and that new timestamp is what lets a running cooldown end
        // early.
        var cache = new SubscriptionCache(
            account.SubscriptionExpiresAt?.ToUniversalTime(),
            DateTime.UtcNow,
            account.PlanName,
            account.AllowsTranslation,
            account.RemainingPercent);

        _saveCache(cache);
        return account;
    }

    public void UpdateRemainingPercent(int? remainingPercent)
    {
        var cache = LoadCache();
        // Never creates a cache entry before the first full sync.
        if (!cache.IsSynced)
            return;

        _saveCache(cache with { RemainingPercent = remainingPercent });
    }

    public SubscriptionCache LoadCache()
    {
        return _loadCache();
    }

    public bool IsActive(DateTime? utcNow = null)
    {
        return SubscriptionAccessPolicy.IsActive(LoadCache(), utcNow);
    }

    public bool CanUseTranslation()
    {
        var cache = LoadCache();
        // An unsynced cache denies translation even if its AllowsTranslation flag is set.
        if (!cache.IsSynced || !IsActive())
            return false;

        return cache.AllowsTranslation;
    }

    public bool CanUseLiterate()
    {
        return IsActive();
    }

    public int FreeRemaining => _freeRemaining();

    public bool IsFreeMode()
    {
        return SubscriptionAccessPolicy.IsFreeMode(_isAuthenticated(), LoadCache());
    }

    public PaywallReason? GetBlockReason()
    {
        return SubscriptionAccessPolicy.GetBlockReason(_isAuthenticated(), LoadCache(), _freeRemaining());
    }

    public async Task<SubscriptionBlockCheckResult> GetBlockReasonAfterRefreshAsync(
        bool attemptServerRefresh,
        CancellationToken cancellationToken = default)
    {
        var reason = GetBlockReason();
        if (reason == null)
            return new SubscriptionBlockCheckResult(null, false, false);

        if (!attemptServerRefresh)
            return new SubscriptionBlockCheckResult(reason, false, false);

        // During cooldown no request is made, and the second flag reports that no refresh was
        // attempted.
        if (IsWithinBlockedRefreshCooldown())
            return new SubscriptionBlockCheckResult(GetBlockReason(), false, false);

        // Callers are serialized, and both checks are repeated after entering, because another
        // caller may have synced or started a cooldown while this one waited.
        await _syncGate.WaitAsync(cancellationToken);
        try
        {
            reason = GetBlockReason();
            if (reason == null)
            {
                ClearBlockedRefreshCooldown();
                // Reported as refreshed even though this call made no request, because the block
                // cleared while it waited for the gate.
                return new SubscriptionBlockCheckResult(null, true, false);
            }

            if (IsWithinBlockedRefreshCooldown())
                return new SubscriptionBlockCheckResult(GetBlockReason(), false, false);

            // A failed sync still re-evaluates the unchanged cache, so a still-blocked user also
            // enters the cooldown when the server is unreachable.
            var syncFailed = await SyncAsync(cancellationToken) == null;
            var afterSyncReason = GetBlockReason();
            if (afterSyncReason != null)
                StartBlockedRefreshCooldown();
            else
                ClearBlockedRefreshCooldown();

            return new SubscriptionBlockCheckResult(afterSyncReason, true, syncFailed);
        }
        finally
        {
            _syncGate.Release();
        }
    }

    private bool IsWithinBlockedRefreshCooldown()
    {
        if (_blockedRefreshCooldownUntilUtc == null || DateTime.UtcNow >= _blockedRefreshCooldownUntilUtc)
            return false;

        var syncedAt = _loadSyncedAtUtc();
        // Example: a cooldown starts with the sync stamp at 10:00:00 and runs until 10:01:00. A
        // sync elsewhere writes 10:00:20, so at 10:00:25 this returns false and a refresh is
        // allowed.
        if (syncedAt != null
            && _syncedAtWhenCooldownStarted != null
            && syncedAt > _syncedAtWhenCooldownStarted)
        {
            return false;
        }

        return true;
    }

    private void StartBlockedRefreshCooldown()
    {
        _blockedRefreshCooldownUntilUtc = DateTime.UtcNow.Add(BlockedRefreshCooldown);
        // If no sync time is stored yet, the early-exit comparison cannot fire and the full 60
        // seconds apply.
        _syncedAtWhenCooldownStarted = _loadSyncedAtUtc();
    }

    private void ClearBlockedRefreshCooldown()
    {
        _blockedRefreshCooldownUntilUtc = null;
        _syncedAtWhenCooldownStarted = null;
    }
    public PaywallReason? GetReminderReason()
    {
        if (!IsActive())
            return null;

        var expiresAtUtc = LoadCache().ExpiresAtUtc;
        if (expiresAtUtc == null)
            return null;

        // This compares UTC calendar dates, not elapsed time. An expiry at 00:30 UTC tomorrow seen
        // at 23:50 UTC today gives 1, although only 40 minutes remain.
        var daysLeft = (expiresAtUtc.Value.Date - DateTime.UtcNow.Date).Days;
        return daysLeft switch
        {
            1 => PaywallReason.TrialDaysLeft1,
            2 => PaywallReason.TrialDaysLeft2,
            _ => null
        };
    }

    public bool ShouldShowReminderToday(PaywallReason reason)
    {
        if (reason is not (PaywallReason.TrialDaysLeft1 or PaywallReason.TrialDaysLeft2))
            return false;

        var shownDate = _loadReminderShownDate();
        // The stored shown-date is compared against the local date, while daysLeft above uses UTC
        // dates.
        var today = DateTime.Today;
        return shownDate == null || shownDate.Value != today;
    }

    public void MarkReminderShownToday(PaywallReason reason)
    {
        if (reason is not (PaywallReason.TrialDaysLeft1 or PaywallReason.TrialDaysLeft2))
            return;

        _saveReminderShownDate(DateTime.Today);
    }

    public string GetReminderBalloonText(PaywallReason reason)
    {
        // Reasons other than the two reminder reasons produce an empty string.
        return reason switch
        {
            PaywallReason.TrialDaysLeft1 => "Завтра заканчивается пробный период. Оформите подписку в меню «Аккаунт».",
            PaywallReason.TrialDaysLeft2 => "Пробный период заканчивается через 2 дня. Оформите подписку в меню «Аккаунт».",
            _ => string.Empty
        };
    }

    /// <summary>
    /// The in-memory cooldown fields are not reset here.
    /// </summary>
    public void Clear()
    {
        _clearSubscriptionCache();
        _clearReminderShownDate();
    }
}
