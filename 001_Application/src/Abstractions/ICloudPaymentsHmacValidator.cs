namespace Application.Abstractions;

/// <summary>
/// Validates the <c>Content-HMAC</c>/<c>X-Content-HMAC</c> signature CloudPayments sends with
/// API callbacks against the raw request body.
/// </summary>
public interface ICloudPaymentsHmacValidator
{
    /// <summary>
    /// Takes both header values and the raw body bytes; bodyUtf8 must be the unparsed body as
    /// received.
    /// </summary>
    bool IsValid(string? contentHmac, string? xContentHmac, ReadOnlySpan<byte> bodyUtf8);
}
