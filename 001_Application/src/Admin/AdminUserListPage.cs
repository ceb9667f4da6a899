using Domain;

namespace Application.Admin;

/// <summary>
/// Filters of the users index. Unset values apply no predicate; the default sort is newest first.
/// </summary>
public sealed record AdminUserListFilter(
    string? Search = null,
    PlanType? Plan = null,
    AdminUserStatus? Status = null,
    bool OnlyBlocked = false,
    AdminUserSort Sort = AdminUserSort.Newest);

/// <summary>
/// One page of the users index, with the clamped page and size and the filter that produced it.
/// </summary>
public sealed record AdminUserListPage(
    IReadOnlyList<AdminUserListRow> Rows,
    int TotalCount,
    int Page,
    int PageSize,
    AdminUserListFilter Filter);

/// <summary>
/// Tokens and audio seconds are counted from the subscription start; limits are null when the plan
/// sets none.
/// </summary>
public sealed record AdminUserListRow(
    Guid UserId,
    string Email,
    PlanType? PlanId,
    string? PlanName,
    AdminUserStatus Status,
    DateTime? ExpiresAt,
    bool AutoRenewEnabled,
    int TokensUsed,
    int? TokenLimit,
    double AudioSecondsUsed,
    int? AudioSecondsLimit,
    bool IsBlocked,
    DateTime RegisteredAt,
    DateTime? LastActivityAt);
