/*
 * Immutable record bundling one user's details: identity, block and lockout state, an optional
 * subscription, token and audio stats, payment rows, money totals and daily token points.
 */
namespace Application.Admin;

public sealed record AdminUserDetails(
    Guid UserId,
    string Email,
    DateTime RegisteredAt,
    DateTime? LastActivityAt,
    bool IsBlocked,
    DateTimeOffset? LockoutEnd,
    AdminUserSubscriptionInfo? Subscription,
    AdminUserTokenStats Tokens,
    AdminAudioStats Audio,
    IReadOnlyList<AdminUserPaymentRow> Payments,
    IReadOnlyList<AdminMoneyTotal> PaidTotal,
    IReadOnlyList<AdminMoneyTotal> PaidLast30Days,
    IReadOnlyList<AdminTokenDailyPoint> TokensByDay);
