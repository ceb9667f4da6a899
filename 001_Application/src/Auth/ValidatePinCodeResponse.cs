namespace Application.Auth;

/// <summary>
/// Ответ на запрос валидации пин-кода
/// </summary>
public class ValidatePinCodeResponse
{
    /// <summary>
    /// Указывает, успешно ли выполнена операция
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Сообщение о результате операции
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// JWT токен доступа
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Время истечения токена в секундах
    /// </summary>
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public Guid? UserId { get; set; }
}
