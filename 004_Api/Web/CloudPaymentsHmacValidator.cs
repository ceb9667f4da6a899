using System.Net;
using System.Security.Cryptography;
using System.Text;
using Application.Abstractions;
using Application.Billing;
using Microsoft.Extensions.Options;

namespace Api.Web;

/// <summary>
/// Checks CloudPayments' notification signatures: a base64 HMAC-SHA256 keyed with ApiSecret,
/// Content-HMAC over the raw body and X-Content-HMAC over its URL-decoded form. Skipped only when
/// CheckHmac is off.
/// </summary>
public sealed class CloudPaymentsHmacValidator(IOptions<CloudPaymentsOptions> options) : ICloudPaymentsHmacValidator
{
    public bool IsValid(string? contentHmac, string? xContentHmac, ReadOnlySpan<byte> bodyUtf8)
    {
        var settings = options.Value;
        if (!settings.CheckHmac)
            return true;

        // Without the secret no signature can be checked, so nothing passes.
        if (string.IsNullOrEmpty(settings.ApiSecret))
            return false;

        var key = Encoding.UTF8.GetBytes(settings.ApiSecret);
        if (Matches(contentHmac, HMACSHA256.HashData(key, bodyUtf8)))
            return true;

        var decoded = Encoding.UTF8.GetBytes(WebUtility.UrlDecode(Encoding.UTF8.GetString(bodyUtf8)));
        return Matches(xContentHmac, HMACSHA256.HashData(key, decoded));
    }

    /// <summary>
    /// The header is decoded from base64 and compared in constant time; a missing or malformed
    /// header never matches.
    /// </summary>
    private static bool Matches(string? header, byte[] expected)
    {
        if (string.IsNullOrWhiteSpace(header))
            return false;

        var actual = new byte[header.Length];
        return Convert.TryFromBase64String(header.Trim(), actual, out var written)
               && CryptographicOperations.FixedTimeEquals(actual.AsSpan(0, written), expected);
    }
}
