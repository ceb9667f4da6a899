/*
 * Bundles an account's token usage, plan limit, remaining percentage and exhaustion flag.
 */
namespace Application.Accounts;

public sealed record AccountTokenQuota(
    int TotalTokens,
    int? TokenLimit,
    int? RemainingPercent,
    bool IsLimitReached);
