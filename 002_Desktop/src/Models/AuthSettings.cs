using System.Text;
using System.Text.Json;

namespace Desktop.Models;

/// <summary>Вход пользователя: email и токен, выданный сервером после пин-кода.</summary>
public sealed record AuthSettings(string? Email, string? Token)
{
    /// <summary>
    /// Signed in means an email and a token that has not expired. The server's token carries its
    /// end in the "exp" claim; once it passes, the user signs in again instead of meeting 401s.
    /// </summary>
    public bool IsAuthenticated =>
        !string.IsNullOrWhiteSpace(Email)
        && !string.IsNullOrWhiteSpace(Token)
        && !(GetTokenExpiryUtc(Token!) is { } expiresAt && expiresAt <= DateTime.UtcNow);

    /// <summary>Reads "exp" from a JWT payload; null when the token is not a readable JWT.</summary>
    private static DateTime? GetTokenExpiryUtc(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return document.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
                ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
