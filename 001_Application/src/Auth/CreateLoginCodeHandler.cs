/*
 * Issues a one-time login code for an existing user. The return path is checked, any earlier
 * unused codes of the user are marked used, and a new random code is stored only as its SHA-256
 * hash with a two-minute lifetime. LoginCodeReturnPath, LoginCodeGenerator and LoginCodeHash
 * supply the pieces, and the raw code leaves only in the response.
 */
using Data;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Auth;

public sealed class CreateLoginCodeHandler : IRequestHandler<CreateLoginCodeRequest, CreateLoginCodeResponse>
{
    private static readonly TimeSpan CodeTtl = TimeSpan.FromMinutes(2);

    private readonly SayPlusDbContext _context;

    public CreateLoginCodeHandler(SayPlusDbContext context) => _context = context;

    public async Task<CreateLoginCodeResponse> Handle(CreateLoginCodeRequest request, CancellationToken cancellationToken)
    {
        if (request.UserId == Guid.Empty)
            return Fail("Пользователь не указан");

        // Null or blank paths become the default subscribe page, and anything outside /Account/
        // fails here before any database work.
        if (!LoginCodeReturnPath.TryNormalize(request.ReturnPath, out var returnPath))
            return Fail("Некорректный путь возврата");

        var userExists = await _context.Users
            .AnyAsync(u => u.Id == request.UserId, cancellationToken);

        if (!userExists)
        {
            return Fail(
                "Аккаунт не найден в базе сайта. Выйдите из приложения и войдите снова. " +
                "Для локальной разработки Api и Web должны быть на одной БД (Development).");
        }

        var now = DateTime.UtcNow;

        // Инвалидируем предыдущие коды этого пользователя
        var unusedCodes = await _context.LoginCodes
            .Where(c => c.UserId == request.UserId && c.UsedAt == null)
            .ToListAsync(cancellationToken);
        // Stamping UsedAt with the same now leaves only the new code usable. These updates and the
        // insert below are written by one SaveChangesAsync.
        foreach (var unusedCode in unusedCodes)
            unusedCode.UsedAt = now;

        var rawCode = LoginCodeGenerator.GenerateRawCode();
        var codeEntity = new LoginCode
        {
            Id = Guid.NewGuid(),
            UserId = request.UserId,
            CodeHash = LoginCodeHash.Compute(rawCode),
            ReturnPath = returnPath,
            CreatedAt = now,
            ExpiresAt = now.Add(CodeTtl)
        };

        _context.LoginCodes.Add(codeEntity);
        await _context.SaveChangesAsync(cancellationToken);

        return new CreateLoginCodeResponse
        {
            Success = true,
            Message = "Код создан",
            Code = rawCode
        };
    }

    private static CreateLoginCodeResponse Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
