using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>
/// The block reason after an optional server refresh, and whether that refresh ran and failed.
/// </summary>
public sealed record SubscriptionBlockCheckResult(PaywallReason? BlockReason, bool RefreshAttempted, bool RefreshFailed);
