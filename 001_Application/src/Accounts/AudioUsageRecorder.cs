/*
 * Records a positive number of audio seconds, rounded to two decimals, as a new usage row and
 * saves it at once; zero or negative amounts are ignored without touching the database.
 */
using Domain;
using Data;

namespace Application.Accounts;

public static class AudioUsageRecorder
{
    public static async Task RecordAsync(
        SayPlusDbContext db,
        Guid userId,
        double seconds,
        CancellationToken cancellationToken = default)
    {
        if (seconds <= 0)
        {
            return;
        }

        db.AudioUsages.Add(
            new AudioUsage
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Seconds = Math.Round(seconds, 2),
                CreatedAt = DateTime.UtcNow
            });

        await db.SaveChangesAsync(cancellationToken);
    }
}
