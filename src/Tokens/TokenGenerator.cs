using System.Diagnostics.CodeAnalysis;
using Jalvavik.Api.Auth.Tokens;

namespace Jalvavik.Api.Auth.Identity.Tokens;

/// <summary>
/// Token generator
/// <para>Prefixes: xkey, xtoken</para>
/// </summary>
public static class TokenGenerator
{
    /// <summary>
    /// Prefix for API key tokens
    /// </summary>
    public const string ApiKeyPrefix = "xkey";

    /// <summary>
    /// Prefix for Account tokens
    /// </summary>
    public const string AccountPrefix = "xtoken";

    /// <summary>
    /// Generate a new account token
    /// </summary>
    public static string GenerateAccountToken()
    {
        // Output is the bare prefix followed directly by the generated value, with no separator.
        return AccountPrefix + TokensUtil.GenerateToken(Guid.NewGuid().ToString()); 
    }

    /// <summary>
    /// Generate a new API key token
    /// </summary>
    public static string GenerateApiKeyToken()
    {
        return ApiKeyPrefix + TokensUtil.GenerateToken(Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Check if the token is an API key token (xkey prefix)
    /// </summary>
    public static bool IsApiKeyToken([NotNullWhen(true)] string? token)
    {
        // The prefix check is case-sensitive and culture-sensitive, and a null token gives false.
        // An account token never matches, since "xtoken" does not begin with "xkey".
        return token?.StartsWith(ApiKeyPrefix) ?? false;
    }
}
