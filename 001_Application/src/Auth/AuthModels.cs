/*
 * Request and response shapes for the PIN login flow; GeneratePinCodeRequest is a MediatR request
 * that GeneratePinCodeHandler answers with a GeneratePinCodeResponse.
 */
namespace Application.Auth;

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string PinCode { get; set; } = string.Empty;
}

public class AuthResponse
{
    public string Token { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    public string? Message { get; set; }
}

public class ErrorResponse
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Carries only Email; GeneratePinCodeRequestValidator checks it before the handler trims and
/// lowercases it.
/// </summary>
public class GeneratePinCodeRequest : MediatR.IRequest<GeneratePinCodeResponse>
{
    public string Email { get; set; } = string.Empty;
}

public class GeneratePinCodeResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
