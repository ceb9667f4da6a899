/*
 * Immutable record holding audio seconds used, an optional limit and an optional remaining
 * percentage.
 */
namespace Application.Admin;

public sealed record AdminAudioStats(
    double Seconds,
    int? LimitSeconds,
    int? RemainingPercent);
