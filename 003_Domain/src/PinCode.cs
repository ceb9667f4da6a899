using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

namespace Domain;

/// <summary>
/// No unique index exists here, so a user can hold several PIN rows at once.
/// </summary>
[Index(nameof(UserId))]
[Index(nameof(CreatedAt))]
public class PinCode {
    [Key]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string PinCodeHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// Counts failed entry tries, so it can be compared against a limit before the PIN is rejected.
    /// A concurrency token, so a save made from a stale count fails instead of losing a try.
    /// </summary>
    [ConcurrencyCheck]
    public int AttemptsCount { get; set; }
    public bool IsUsed { get; set; }
}
