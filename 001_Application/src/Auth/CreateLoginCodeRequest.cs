using MediatR;

namespace Application.Auth;

public sealed class CreateLoginCodeRequest : IRequest<CreateLoginCodeResponse>
{
    /// <summary>
    /// Guid.Empty is rejected by the handler.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Путь в Web после входа (например /Account/Plane). Пусто — страница тарифов.
    /// </summary>
    public string? ReturnPath { get; set; }
}

public sealed class CreateLoginCodeResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Code { get; set; }
}
