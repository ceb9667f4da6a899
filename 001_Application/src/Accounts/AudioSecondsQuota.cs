/*
 * Holds an account's used audio seconds, plan limit, remaining percentage and exhaustion flag.
 */
namespace Application.Accounts;

public sealed record AudioSecondsQuota(
    double UsedSeconds,
    int? LimitSeconds,
    int? RemainingPercent,
    bool IsLimitReached);
