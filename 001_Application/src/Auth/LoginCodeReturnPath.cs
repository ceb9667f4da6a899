/*
 * Accepts only local paths under /Account/ as login return targets, and turns null or blank input
 * into /Account/Subscribe.
 */
namespace Application.Auth;

public static class LoginCodeReturnPath
{
    public const string DefaultSubscribePath = "/Account/Subscribe";

    public static bool TryNormalize(string? path, out string normalized)
    {
        normalized = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
        {
            normalized = DefaultSubscribePath;
            return true;
        }

        path = path.Trim();

        if (!path.StartsWith("/", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal)
            || path.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }

        if (!path.StartsWith("/Account/", StringComparison.OrdinalIgnoreCase))
            return false;

        normalized = path;
        return true;
    }
}
