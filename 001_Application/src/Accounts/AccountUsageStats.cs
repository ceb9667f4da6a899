/*
 * Holds how many usage records and tokens an account accumulated.
 */
namespace Application.Accounts;

public sealed record AccountUsageStats(
    int SmartEditCount,
    int TotalTokens);
