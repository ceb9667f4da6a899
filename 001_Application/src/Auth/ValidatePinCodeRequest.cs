using MediatR;

namespace Application.Auth;

/// <summary>
/// Запрос на валидацию пин-кода
/// </summary>
public class ValidatePinCodeRequest : IRequest<ValidatePinCodeResponse>
{
    /// <summary>
    /// Email пользователя
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Пин-код для валидации
    /// </summary>
    public string PinCode { get; set; } = string.Empty;
}
