/*
 * Maps a user to the customer id that a payment provider assigned to them.
 */
namespace Domain;

using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// This pair is unique, so each user has at most one customer record per provider.
/// </summary>
[Index(nameof(UserId), nameof(Provider), IsUnique = true)]
[Index(nameof(UserId))]
public class PaymentCustomer {
    [Key] public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public PaymentProvider Provider { get; set; }

    [MaxLength(128)] public string ProviderCustomerId { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
