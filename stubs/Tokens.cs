// Stand-in for the package Jalvavik.Api.Auth.Tokens (namespace Jalvavik.Api.Auth.Tokens): salts,
// salted hashes, random strings and tokens on System.Security.Cryptography.

using System.Security.Cryptography;
using System.Text;

namespace Jalvavik.Api.Auth.Tokens;

public static class TokensUtil
{
    private const string Alphanumerics = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private const int HashIterations = 10_000;

    /// <summary>PBKDF2 (SHA-256) of value with the salt's UTF-8 bytes, as Base64; the same inputs give the same hash.</summary>
    public static string Hash(string value, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(salt),
            HashIterations, HashAlgorithmName.SHA256, 32));

    /// <summary>A new salt: length random bytes as Base64.</summary>
    public static string GenerateSalt(int length) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(length));

    /// <summary>A random string of length letters and digits.</summary>
    public static string GenerateRandomString(int length) => RandomNumberGenerator.GetString(Alphanumerics, length);

    /// <summary>A new token: SHA-256 of the seed and 32 random bytes, as 64 lower-case hex digits.</summary>
    public static string GenerateToken(string seed) =>
        Convert.ToHexStringLower(SHA256.HashData([.. Encoding.UTF8.GetBytes(seed), .. RandomNumberGenerator.GetBytes(32)]));
}
