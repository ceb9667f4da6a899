using Microsoft.AspNetCore.Identity;

namespace Data;

/// <summary>
/// Identity user keyed by Guid; the user name is the e-mail address.
/// </summary>
public class AppUser : IdentityUser<Guid>
{
    public DateTime CreatedAt { get; set; }
}
