/*
 * Exposes the current user's id as a nullable Guid, so callers must handle null.
 */
namespace Application.Abstractions;

public interface ICurrentUserService
{
    Guid? GetUserId();
}
