/*
 * Holds a user's subscription: the plan, an optional billing period, the validity window,
 * cancellation and auto-renew state, and the provider link.
 */
namespace Domain;

using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// This index is unique on UserId, so each user has at most one subscription row.
/// </summary>
[Index(nameof(UserId), IsUnique = true)]
public class Subscription {
    [Key] public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public PlanType PlanId { get; set; }
    public BillingPeriod? BillingPeriod { get; set; }

    public DateTime StartedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? CanceledAt { get; set; }

    public bool AutoRenewEnabled { get; set; }
    public DateTime? AutoRenewCanceledAt { get; set; }

    public PaymentProvider? Provider { get; set; }
    [MaxLength(128)] public string? ProviderSubscriptionId { get; set; }

    /// <summary>
    /// Defaults to RUB, as Payment does.
    /// </summary>
    [MaxLength(3)] public string Currency { get; set; } = "RUB";

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
