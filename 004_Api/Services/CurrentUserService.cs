using System.Security.Claims;
using Application.Abstractions;

namespace Api.Services;

/// <summary>
/// The user id claim of the current request: "sub" from the API token, or NameIdentifier from the
/// browser cookie.
/// </summary>
public sealed class CurrentUserService(IHttpContextAccessor accessor) : ICurrentUserService
{
    public Guid? GetUserId()
    {
        var user = accessor.HttpContext?.User;
        var value = user?.FindFirstValue(ClaimTypes.NameIdentifier) ?? user?.FindFirstValue("sub");
        return Guid.TryParse(value, out var id) ? id : null;
    }
}
