using Application.Abstractions;
using FluentValidation;
using Data;
using Microsoft.AspNetCore.Identity;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Auth;

/// <summary>
/// Обработчик валидации пин-кода
/// </summary>
public class ValidatePinCodeHandler : IRequestHandler<ValidatePinCodeRequest, ValidatePinCodeResponse>
{
    private readonly SayPlusDbContext m_Context;
    private readonly IValidator<ValidatePinCodeRequest> m_Validator;
    private readonly UserManager<AppUser> m_UserManager;
    private readonly IPasswordHasher<AppUser> m_PasswordHasher;
    private readonly IJwtService m_JwtService;
    private readonly ILogger<ValidatePinCodeHandler> m_Logger;
    /// <summary>
    /// MaxAttempts counts failures per PIN row, while the Identity lockout counter counts failures
    /// per user. A fifth wrong PIN locks the account for LockoutMinutes, so 5 wrong tries block
    /// sign-in for 15 minutes.
    /// </summary>
    private const int MaxAttempts = 5;
    private const int LockoutMinutes = 15;

    /// <summary>
    /// Инициализирует новый экземпляр класса ValidatePinCodeHandler
    /// </summary>
    /// <param name="context">Контекст базы данных</param>
    /// <param name="validator">Валидатор запроса</param>
    /// <param name="userManager">Менеджер пользователей</param>
    /// <param name="passwordHasher">Хешер паролей</param>
    /// <param name="jwtService">Сервис генерации JWT токенов</param>
    /// <param name="logger">Журнал ошибок валидации</param>
    public ValidatePinCodeHandler(
        SayPlusDbContext context,
        IValidator<ValidatePinCodeRequest> validator,
        UserManager<AppUser> userManager,
        IPasswordHasher<AppUser> passwordHasher,
        IJwtService jwtService,
        ILogger<ValidatePinCodeHandler> logger)
    {
        m_Context = context;
        m_Validator = validator;
        m_UserManager = userManager;
        m_PasswordHasher = passwordHasher;
        m_JwtService = jwtService;
        m_Logger = logger;
    }

    /// <summary>
    /// Обработать запрос на валидацию пин-кода
    /// </summary>
    /// <param name="request">Запрос на валидацию пин-кода</param>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>Ответ на запрос</returns>
    public async Task<ValidatePinCodeResponse> Handle(ValidatePinCodeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Валидация запроса
            var validationResult = await m_Validator.ValidateAsync(request, cancellationToken);
            if (!validationResult.IsValid)
            {
                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = string.Join("; ", validationResult.Errors.Select(e => e.ErrorMessage))
                };
            }

            // The email is lower-cased and the PIN trimmed only after validation, so the validator
            // sees the raw input.
            var email = request.Email.Trim().ToLowerInvariant();
            var pinCode = request.PinCode.Trim();

            // Находим пользователя
            var user = await m_UserManager.FindByEmailAsync(email);
            // An unknown user gets the same message as a missing PIN, so the reply does not reveal
            // which emails exist.
            if (user == null)
            {
                // Не раскрываем информацию о существовании пользователя
                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = "Неверный email или пин-код"
                };
            }

            // Проверяем, не заблокирован ли аккаунт
            if (await m_UserManager.IsLockedOutAsync(user))
            {
                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = "Аккаунт заблокирован. Попробуйте позже."
                };
            }

            // Находим активный пин-код пользователя (самый последний неиспользованный)
            var pinCodeEntity = await m_Context.PinCodes
                .Where(p => p.UserId == user.Id && !p.IsUsed && p.ExpiresAt > DateTime.UtcNow)
                .OrderByDescending(p => p.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            // With no active PIN, the user-level failure counter still goes up, so guessing
            // against an expired PIN still counts toward lockout.
            if (pinCodeEntity == null)
            {
                // Увеличиваем счетчик неудачных попыток
                await m_UserManager.AccessFailedAsync(user);
                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = "Неверный email или пин-код"
                };
            }

            // Проверяем количество попыток
            if (pinCodeEntity.AttemptsCount >= MaxAttempts)
            {
                // Блокируем аккаунт на 15 минут
                await m_UserManager.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.AddMinutes(LockoutMinutes));
                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = $"Превышено количество попыток. Аккаунт заблокирован на {LockoutMinutes} минут."
                };
            }

            // Проверяем, не истек ли пин-код
            if (pinCodeEntity.ExpiresAt <= DateTime.UtcNow)
            {
                // Помечаем пин-код как использованный
                pinCodeEntity.IsUsed = true;
                await m_Context.SaveChangesAsync(cancellationToken);
                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = "Пин-код истек. Запросите новый."
                };
            }

            // Проверяем хеш пин-кода
            // PasswordHasher<T>.VerifyHashedPassword уже включает constant-time comparison внутри
            // и защищен от timing attacks
            var verificationResult = m_PasswordHasher.VerifyHashedPassword(user, pinCodeEntity.PinCodeHash, pinCode);
            // Only Failed counts as wrong, so SuccessRehashNeeded is treated as a match.
            if (verificationResult == PasswordVerificationResult.Failed)
            {
                // Увеличиваем счетчик попыток
                pinCodeEntity.AttemptsCount++;
                // The attempt count is saved before the Identity counter changes, so the per-PIN
                // limit holds even if the later call throws.
                await m_Context.SaveChangesAsync(cancellationToken);

                // Увеличиваем счетчик неудачных попыток
                await m_UserManager.AccessFailedAsync(user);

                // Проверяем, не превышен ли лимит попыток
                if (pinCodeEntity.AttemptsCount >= MaxAttempts)
                {
                    // Блокируем аккаунт
                    await m_UserManager.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.AddMinutes(LockoutMinutes));
                    return new ValidatePinCodeResponse
                    {
                        Success = false,
                        Message = $"Превышено количество попыток. Аккаунт заблокирован на {LockoutMinutes} минут."
                    };
                }

                return new ValidatePinCodeResponse
                {
                    Success = false,
                    Message = "Неверный пин-код"
                };
            }

            // Пин-код верный - помечаем как использованный
            pinCodeEntity.IsUsed = true;
            // The PIN is marked used before the token is issued, so it cannot be replayed even if
            // token generation fails.
            pinCodeEntity.AttemptsCount = 0; // Сбрасываем счетчик попыток
            await m_Context.SaveChangesAsync(cancellationToken);

            // Сбрасываем счетчик неудачных попыток
            await m_UserManager.ResetAccessFailedCountAsync(user);

            // Подтверждаем email, если это первый вход
            if (!user.EmailConfirmed)
            {
                user.EmailConfirmed = true;
                // A correct PIN proves the user controls the mailbox, so the first successful
                // sign-in also confirms the email.
                await m_UserManager.UpdateAsync(user);
            }

            // Генерируем JWT токен
            var token = await m_JwtService.GenerateTokenAsync(user.Id, user.Email ?? string.Empty, user.UserName ?? string.Empty);

            return new ValidatePinCodeResponse
            {
                Success = true,
                Message = "Вход выполнен успешно",
                Token = token,
                ExpiresIn = 3600, // 1 час в секундах
                UserId = user.Id
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            m_Logger.LogError(ex, "Failed to validate PIN for {Email}", request.Email);
            // Не раскрываем детали ошибки пользователю
            return new ValidatePinCodeResponse
            {
                Success = false,
                Message = "Произошла ошибка при валидации пин-кода. Попробуйте позже или обратитесь в поддержку."
            };
        }
    }
}
