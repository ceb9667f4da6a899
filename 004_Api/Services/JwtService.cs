using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Application.Abstractions;
using Microsoft.IdentityModel.Tokens;

namespace Api.Services;

/// <summary>
/// Signs the one-hour access token that ValidatePinCodeHandler returns (ExpiresIn = 3600); key,
/// issuer and audience come from the "Jwt" settings section.
/// </summary>
public sealed class JwtService(IConfiguration configuration) : IJwtService
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    public Task<string> GenerateTokenAsync(Guid userId, string email, string userName)
    {
        var claims = new[]
        {
            new Claim(JwtRegisteredClaimNames.Sub, userId.ToString()),
            new Claim(JwtRegisteredClaimNames.Email, email),
            new Claim(JwtRegisteredClaimNames.UniqueName, userName),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
        };
        var token = new JwtSecurityToken(
            configuration["Jwt:Issuer"],
            configuration["Jwt:Audience"],
            claims,
            expires: DateTime.UtcNow.Add(Lifetime),
            signingCredentials: new SigningCredentials(GetSigningKey(configuration), SecurityAlgorithms.HmacSha256));
        return Task.FromResult(new JwtSecurityTokenHandler().WriteToken(token));
    }

    public static SymmetricSecurityKey GetSigningKey(IConfiguration configuration) =>
        new(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]
            ?? throw new InvalidOperationException("Jwt:Key is not set.")));
}
