namespace Desktop.Models;

/// <summary>
/// The last subscription state fetched from the server, kept so that access checks work offline.
/// </summary>
public sealed record SubscriptionCache(
    DateTime? ExpiresAtUtc,
    DateTime? SyncedAtUtc,
    string? PlanName,
    bool AllowsTranslation,
    int? RemainingPercent)
{
    /// <summary>True once a server answer has been stored.</summary>
    public bool IsSynced => SyncedAtUtc != null;
}
