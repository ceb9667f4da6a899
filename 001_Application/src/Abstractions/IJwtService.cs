/*
 * Builds a JWT string asynchronously from a user's id, email and name.
 */
namespace Application.Abstractions;

public interface IJwtService
{
    Task<string> GenerateTokenAsync(Guid userId, string email, string userName);
}
