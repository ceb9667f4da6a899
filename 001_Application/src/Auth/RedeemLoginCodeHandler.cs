/*
 * Redeems a one-time login code. The trimmed code is hashed and matched by hash against stored
 * login codes. It is accepted only if it has not been used and has not expired. Both acceptance
 * and expiry stamp UsedAt, so a code that reaches either outcome cannot be redeemed again. A
 * successful result carries the user id and a return path, which falls back to the default
 * subscribe path when none was stored.
 */
using Data;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Auth;

/// <summary>
/// Обработчик погашения кода входа — погашает код однократно
/// </summary>
public sealed class RedeemLoginCodeHandler : IRequestHandler<RedeemLoginCodeRequest, RedeemLoginCodeResponse>
{
    private readonly SayPlusDbContext m_Context;

    public RedeemLoginCodeHandler(SayPlusDbContext context)
    {
        m_Context = context;
    }

    /// <summary>
    /// Обработать запрос на погашение кода входа
    /// </summary>
    public async Task<RedeemLoginCodeResponse> Handle(RedeemLoginCodeRequest request, CancellationToken cancellationToken)
    {
        var code = request.Code?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(code))
        {
            return Fail("Код не указан");
        }

        var hash = LoginCodeHash.Compute(code);
        var now = DateTime.UtcNow;

        var loginCode = await m_Context.LoginCodes.FirstOrDefaultAsync(c => c.CodeHash == hash, cancellationToken);
        if (loginCode == null)
        {
            return Fail("Ссылка для входа недействительна");
        }

        if (loginCode.UsedAt.HasValue)
        {
            return Fail("Ссылка для входа уже использована");
        }

        // A code whose ExpiresAt equals the current time already counts as expired.
        if (loginCode.ExpiresAt <= now)
        {
            // Marking the expired code as used means later attempts report it as already used
            // rather than expired.
            loginCode.UsedAt = now;
            await m_Context.SaveChangesAsync(cancellationToken);
            return Fail("Ссылка для входа истекла");
        }

        loginCode.UsedAt = now;
        await m_Context.SaveChangesAsync(cancellationToken);

        var returnPath = string.IsNullOrWhiteSpace(loginCode.ReturnPath)
            ? LoginCodeReturnPath.DefaultSubscribePath
            : loginCode.ReturnPath!;

        return new RedeemLoginCodeResponse
        {
            Success = true,
            Message = "Вход выполнен",
            UserId = loginCode.UserId,
            ReturnPath = returnPath
        };
    }

    private static RedeemLoginCodeResponse Fail(string message)
    {
        return new RedeemLoginCodeResponse
        {
            Success = false,
            Message = message
        };
    }
}
