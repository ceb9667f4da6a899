/*
 * Sends a six-digit login PIN by email and creates the account on first use. The request is
 * validated, the email normalised, and a user is found or created with a random password and a
 * trial subscription. Then an hourly limit on live PINs is checked, and a new PIN is hashed with
 * the Identity password hasher, stored and emailed. If sending fails, the stored PIN is removed
 * again. Failures, including unexpected exceptions, come back as Success = false with a message
 * rather than as a thrown error.
 */
using System.Security.Cryptography;
using MediatR;
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Data;
using Domain;
using Application.Abstractions;
using Application.Subscriptions;
using Microsoft.Extensions.Logging;

namespace Application.Auth;

public class GeneratePinCodeHandler : IRequestHandler<GeneratePinCodeRequest, GeneratePinCodeResponse>
{
    private readonly SayPlusDbContext _context;
    private readonly IValidator<GeneratePinCodeRequest> _validator;
    private readonly UserManager<AppUser> _userManager;
    private readonly IEmailService _emailService;
    private readonly IPasswordHasher<AppUser> _passwordHasher;
    private readonly ILogger<GeneratePinCodeHandler> _logger;
    /// <summary>
    /// A PIN counts toward this limit only while it is unused, unexpired and created within the
    /// last hour.
    /// </summary>
    private const int MaxActivePinsPerHour = 3;
    /// <summary>
    /// With a 15-minute lifetime, expired PINs drop out of the hourly count long before the hour
    /// ends.
    /// </summary>
    private const int PinTtlMinutes = 15;

    public GeneratePinCodeHandler(
        SayPlusDbContext context,
        IValidator<GeneratePinCodeRequest> validator,
        UserManager<AppUser> userManager,
        IEmailService emailService,
        IPasswordHasher<AppUser> passwordHasher,
        ILogger<GeneratePinCodeHandler> logger)
    {
        _context = context;
        _validator = validator;
        _userManager = userManager;
        _emailService = emailService;
        _passwordHasher = passwordHasher;
        _logger = logger;
    }

    public async Task<GeneratePinCodeResponse> Handle(GeneratePinCodeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // 1. Валидация
            var validationResult = await _validator.ValidateAsync(request, cancellationToken);
            // All validator messages are joined with "; " into one response message.
            if (!validationResult.IsValid)
            {
                return new GeneratePinCodeResponse
                {
                    Success = false,
                    Message = string.Join("; ", validationResult.Errors.Select(e => e.ErrorMessage))
                };
            }

            // 2. Нормализация email ИЗ ЗАПРОСА
            var email = request.Email.Trim().ToLowerInvariant();
            
            // 3. Поиск или создание пользователя
            var user = await _userManager.FindByEmailAsync(email);
            
            // The trimmed, lowercased email becomes both UserName and Email of the new account.
            if (user == null)
            {
                user = new AppUser
                {
                    UserName = email, // Используем email как UserName
                    Email = email,
                    CreatedAt = DateTime.UtcNow
                };
                
                // A GUID string holds only lowercase hex and hyphens, so the suffix adds an
                // uppercase letter, a digit and "!". The password is random and never returned.
                var randomPassword = Guid.NewGuid().ToString() + "A1!";
                var createResult = await _userManager.CreateAsync(user, randomPassword);
                
                // Nothing else has been added to the context yet, so the Identity error
                // descriptions are returned as they are.
                if (!createResult.Succeeded)
                {
                    return new GeneratePinCodeResponse
                    {
                        Success = false,
                        Message = string.Join("; ", createResult.Errors.Select(e => e.Description))
                    };
                }

                // The trial row is only added to the context here. The SaveChangesAsync that
                // stores the PIN writes it.
                var trialSub = await TrialSubscriptionCreator.CreateAsync(_context, user.Id, cancellationToken);
                _context.Subscriptions.Add(trialSub);
            }
            else if (!await _context.Subscriptions.AnyAsync(s => s.UserId == user.Id, cancellationToken))
            {
                // Existing users with no subscription row at all also get a trial. Any existing
                // row, expired or not, skips this.
                var trialSubForExisting = await TrialSubscriptionCreator.CreateAsync(_context, user.Id, cancellationToken);
                _context.Subscriptions.Add(trialSubForExisting);
            }

            // 4. Проверка лимита активных пин-кодов
            var oneHourAgo = DateTime.UtcNow.AddHours(-1);
            
            var activePinsCount = await _context.PinCodes
                .Where(p => p.UserId == user.Id 
                    && p.CreatedAt >= oneHourAgo 
                    && !p.IsUsed 
                    && p.ExpiresAt > DateTime.UtcNow)
                .CountAsync(cancellationToken);

            // Example: three PINs requested five minutes apart and not yet used give a count of 3,
            // so a fourth request is refused until one is used or expires.
            if (activePinsCount >= MaxActivePinsPerHour)
            {
                return new GeneratePinCodeResponse
                {
                    Success = false,
                    Message = "Превышен лимит запросов пин-кодов. Попробуйте позже."
                };
            }

            // 5. Генерация PIN-кода
            var pinCode = GeneratePinCode();
            // The PIN is stored only as a hash. The plain value exists just in memory and in the
            // email.
            var pinCodeHash = _passwordHasher.HashPassword(user, pinCode);

            // 6. Сохранение PIN
            var pinCodeEntity = new PinCode
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                PinCodeHash = pinCodeHash,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(PinTtlMinutes),
                AttemptsCount = 0,
                IsUsed = false
            };

            _context.PinCodes.Add(pinCodeEntity);
            await _context.SaveChangesAsync(cancellationToken);

            // 7. Отправка на email с обработкой ошибок
            try
            {
                await _emailService.SendPinCodeAsync(user.Email, pinCode);
            }
            catch (Exception emailEx)
            {
                // Removing the PIN keeps an unsent code from counting toward the hourly limit.
                _logger.LogError(emailEx, "Failed to send PIN email to {Email}", user.Email);
                
                // Удаляем PIN если не отправилось
                _context.PinCodes.Remove(pinCodeEntity);
                await _context.SaveChangesAsync(cancellationToken);
                
                return new GeneratePinCodeResponse
                {
                    Success = false,
                    Message = "Ошибка при отправке пин-кода. Попробуйте позже или обратитесь в поддержку."
                };
            }

            return new GeneratePinCodeResponse
            {
                Success = true,
                Message = "Пин-код отправлен на email"
            };
        }
        catch (Exception ex)
        {
            // The raw request email is logged because normalisation may not have run when the
            // exception occurred.
            _logger.LogError(ex, "Failed to generate PIN for {Email}", request.Email);
            
            return new GeneratePinCodeResponse
            {
                Success = false,
                Message = "Произошла ошибка при генерации пин-кода. Попробуйте позже или обратитесь в поддержку."
            };
        }
    }

    private static string GeneratePinCode()
    {
        // The upper bound of GetInt32 is exclusive, so values run from 100000 to 999998 and always
        // have six digits.
        return RandomNumberGenerator.GetInt32(100000, 999999).ToString();
    }
}
