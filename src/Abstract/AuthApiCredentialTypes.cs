/*
 * Declares string constants naming each credential kind; the values equal those of
 * AuthApiAccountTypes.
 */
namespace Jalvavik.Api.Auth.Identity.Abstract;

public class AuthApiCredentialTypes
{
    public const string Standard = "standard";
    public const string Guest = "guest";
    public const string ApiKey = "api_key";
    public const string OAuth2 = "oauth2";
    public const string Auth2fa = "2fa";
}
