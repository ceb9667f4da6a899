/*
 * Records one payment attempt for a user's plan and billing period, with its amount, status,
 * provider identifiers and paid or failed times.
 */
namespace Domain;

using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

[Index(nameof(UserId))] [Index(nameof(CreatedAt))]
[Index(nameof(Provider), nameof(ProviderPaymentId), IsUnique = true)]
public class Payment {
    [Key] public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid? SubscriptionId { get; set; }

    public PaymentProvider Provider { get; set; }
    public PlanType PlanId { get; set; }
    public BillingPeriod BillingPeriod { get; set; }

    /// <summary>
    /// The amount is in minor currency units, for example 49000 for 490.00 RUB.
    /// </summary>
    public int AmountMinor { get; set; }
    [MaxLength(3)] public string Currency { get; set; } = "RUB";

    public PaymentStatus Status { get; set; }

    [MaxLength(128)] public string? ExternalId { get; set; }
    [MaxLength(128)] public string? ProviderPaymentId { get; set; }
    [MaxLength(128)] public string? ProviderSubscriptionId { get; set; }
    [MaxLength(128)] public string? ProviderInvoiceId { get; set; }

    public DateTime? PaidAt { get; set; }
    public DateTime? FailedAt { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
