/*
 * Immutable records carrying admin dashboard figures: per-currency money totals with counts,
 * per-plan counts, top token users, and daily series.
 */
using Domain;

namespace Application.Admin;

public sealed record AdminMoneyTotal(string Currency, decimal Amount, int Count);

public sealed record AdminPlanCountRow(PlanType PlanId, string PlanName, int Count);

public sealed record AdminTopTokenUser(Guid UserId, string? Email, int Tokens);

public sealed record AdminDailyPoint(DateTime Date, int Count);

public sealed record AdminAudioDailyPoint(DateTime Date, double Seconds);
