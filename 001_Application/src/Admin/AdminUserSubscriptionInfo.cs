using Domain;

namespace Application.Admin;

/// <summary>
/// Подписка пользователя для страницы пользователя в админке.
/// </summary>
public sealed record AdminUserSubscriptionInfo(
    PlanType PlanId,
    string PlanName,
    BillingPeriod? BillingPeriod,
    string Currency,
    DateTime StartedAt,
    DateTime ExpiresAt,
    AdminUserStatus Status,
    bool AutoRenewEnabled,
    DateTime? AutoRenewCanceledAt,
    DateTime? CanceledAt,
    PaymentProvider? Provider,
    string? ProviderSubscriptionId,
    int? TokenLimit,
    int? SmartEditLimit);
