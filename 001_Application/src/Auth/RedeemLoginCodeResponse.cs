/*
 * Redemption outcome; after a failure UserId and ReturnPath stay null, and only success sets them.
 */
namespace Application.Auth;

public sealed class RedeemLoginCodeResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public Guid? UserId { get; set; }

    public string? ReturnPath { get; set; }
}
