using Domain;

namespace Application.Admin;

/// <summary>
/// Payments dated in [From, ToExclusive); unset status, plan or search apply no predicate.
/// </summary>
public sealed record AdminPaymentListFilter(
    DateTime From,
    DateTime ToExclusive,
    PaymentStatus? Status,
    PlanType? Plan,
    string? Search,
    AdminPaymentSort Sort);

/// <summary>
/// One page of payments. Totals and status counts cover the whole filtered set, not only the page.
/// </summary>
public sealed record AdminPaymentListPage(
    IReadOnlyList<AdminPaymentListRow> Rows,
    int TotalCount,
    int Page,
    int PageSize,
    AdminPaymentListFilter Filter,
    IReadOnlyList<AdminMoneyTotal> PaidTotals,
    int PaidCount,
    int PendingCount,
    int FailedCount,
    int CanceledCount);

public sealed record AdminPaymentListRow(
    Guid PaymentId,
    Guid UserId,
    string Email,
    DateTime OccurredAt,
    int AmountMinor,
    string Currency,
    PlanType PlanId,
    string PlanName,
    BillingPeriod BillingPeriod,
    PaymentStatus Status,
    PaymentProvider Provider,
    string? ProviderPaymentId,
    string? ExternalId);
