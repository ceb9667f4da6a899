/*
 * Requires a non-empty email in a valid format and at most 100 characters, each rule with its own
 * message; the handler joins all failures.
 */
using FluentValidation;

namespace Application.Auth;

public class GeneratePinCodeRequestValidator : AbstractValidator<GeneratePinCodeRequest>
{
    public GeneratePinCodeRequestValidator()
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email обязателен")
            .EmailAddress().WithMessage("Некорректный формат email")
            .MaximumLength(100).WithMessage("Email не может превышать 100 символов");
    }
}
