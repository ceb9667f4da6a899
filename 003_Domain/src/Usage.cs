/*
 * Records the tokens one user consumed, indexed by user and then time for per-user ranges.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

namespace Domain;

[Index(nameof(UserId), nameof(CreatedAt))]
public class Usage {
    [Key]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public int TotalTokens { get; set; }
    public DateTime CreatedAt { get; set; }
}
