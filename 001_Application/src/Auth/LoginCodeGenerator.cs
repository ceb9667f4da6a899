/*
 * Makes a login code from 32 cryptographically random bytes in URL-safe Base64. The 44 standard
 * characters lose their one "=" pad, leaving 43, and "+" and "/" become "-" and "_".
 */
using System.Security.Cryptography;

namespace Application.Auth;

public static class LoginCodeGenerator
{
    public static string GenerateRawCode()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
