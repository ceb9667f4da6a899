/*
 * Stores a hashed login code for a user, with an expiry time, a used-at time that stays null until
 * the code is used, and a return path.
 */
namespace Domain;

using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// This index is unique, so no two rows can share a code hash.
/// </summary>
[Index(nameof(CodeHash), IsUnique = true)]
[Index(nameof(UserId))]
[Index(nameof(ExpiresAt))]
public class LoginCode {
    [Key]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string CodeHash { get; set; } = string.Empty;
    public string ReturnPath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? UsedAt { get; set; }
}
