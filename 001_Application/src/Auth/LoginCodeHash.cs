/*
 * Hashes a raw login code as the uppercase hex SHA-256 of its UTF-8 bytes, 64 characters long.
 */
using System.Security.Cryptography;
using System.Text;

namespace Application.Auth;

public static class LoginCodeHash
{
    public static string Compute(string rawCode) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawCode)));
}
