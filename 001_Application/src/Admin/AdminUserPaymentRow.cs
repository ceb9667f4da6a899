/*
 * Immutable record describing one payment: when it occurred, an integer amount with currency, the
 * plan, billing period, status and an optional provider payment ID.
 */
using Domain;

namespace Application.Admin;

public sealed record AdminUserPaymentRow(
    DateTime OccurredAt,
    int AmountMinor,
    string Currency,
    PlanType PlanId,
    string PlanName,
    BillingPeriod BillingPeriod,
    PaymentStatus Status,
    string? ProviderPaymentId);
