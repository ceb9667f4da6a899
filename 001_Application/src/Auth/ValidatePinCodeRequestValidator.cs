/*
 * Rules for a PIN login request: a present, well-formed email of at most 100 characters, and a PIN
 * of exactly six digits.
 */
using FluentValidation;

namespace Application.Auth;

/// <summary>
/// Валидатор запроса на валидацию пин-кода
/// </summary>
public class ValidatePinCodeRequestValidator : AbstractValidator<ValidatePinCodeRequest>
{
    /// <summary>
    /// Инициализирует новый экземпляр валидатора
    /// </summary>
    public ValidatePinCodeRequestValidator()
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email обязателен")
            .EmailAddress().WithMessage("Некорректный формат email")
            .MaximumLength(100).WithMessage("Email не может превышать 100 символов");

        // A value like 12a456 passes Length(6) but fails the pattern, so it gets the digits-only
        // message.
        RuleFor(x => x.PinCode)
            .NotEmpty().WithMessage("Пин-код обязателен")
            .Length(6).WithMessage("Пин-код должен содержать 6 цифр")
            .Matches(@"^\d{6}$").WithMessage("Пин-код должен содержать только цифры");
    }
}
