/*
 * Declares string constants naming each account kind.
 */
namespace Jalvavik.Api.Auth.Identity.Abstract;

public class AuthApiAccountTypes
{
    public const string Standard = "standard";
    public const string ApiKey = "api_key";
    public const string OAuth2 = "oauth2";
    /// <summary>
    /// Its value is "2fa", unlike the member name.
    /// </summary>
    public const string Auth2fa = "2fa";
    public const string Guest = "guest";
}
