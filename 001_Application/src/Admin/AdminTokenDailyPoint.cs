/*
 * Immutable record pairing a date with a token count, one point of a daily token series.
 */
namespace Application.Admin;

public sealed record AdminTokenDailyPoint(DateTime Date, int Tokens);
