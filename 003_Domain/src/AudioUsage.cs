/*
 * Records the audio seconds one user consumed, indexed by user and then time for per-user ranges.
 */
namespace Domain;

using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

[Index(nameof(UserId), nameof(CreatedAt))]
public class AudioUsage {
    [Key]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public double Seconds { get; set; }
    public DateTime CreatedAt { get; set; }
}
