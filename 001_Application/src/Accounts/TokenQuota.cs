/*
 * Converts token usage and a positive limit into a 0–100 remaining percentage, else null.
 */
namespace Application.Accounts;

public static class TokenQuota
{
    public static int? RemainingPercent(int used, int? limit)
    {
        if (limit is null or <= 0)
        {
            return null;
        }

        return (int)Math.Clamp(Math.Round(100.0 * (limit.Value - used) / limit.Value), 0, 100);
    }
}
