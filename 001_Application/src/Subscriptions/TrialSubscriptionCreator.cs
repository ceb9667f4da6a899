/*
 * Builds a trial Subscription for a user without adding or saving it, so the caller must attach it
 * to the context and save. The trial length comes from the first Trial plan's TrialDays, or 14
 * days if that is missing.
 */
using Domain;
using Data;
using Microsoft.EntityFrameworkCore;

namespace Application.Subscriptions;

public static class TrialSubscriptionCreator
{
    private const int DefaultTrialDays = 14;

    /// <summary>
    /// Создаёт (не сохраняет) триальную подписку пользователю. Длина триала
    /// берётся из плана Trial (TrialDays).
    /// </summary>
    public static async Task<Subscription> CreateAsync(
        SayPlusDbContext context,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // TrialDays is nullable here, so both a missing Trial plan and a null TrialDays fall
        // through to the 14-day default.
        var trialDays = await context.Plans
            .Where(p => p.Type == PlanType.Trial)
            .Select(p => p.TrialDays)
            .FirstOrDefaultAsync(cancellationToken)
            ?? DefaultTrialDays;

        // One timestamp feeds StartedAt, CreatedAt and ExpiresAt so they match exactly; with 14
        // days, ExpiresAt is StartedAt plus 14 days.
        var now = DateTime.UtcNow;
        return new Subscription
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            PlanId = PlanType.Trial,
            Currency = "RUB",
            StartedAt = now,
            ExpiresAt = now.AddDays(trialDays),
            CreatedAt = now,
        };
    }
}
