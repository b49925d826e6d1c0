/*
 * Splits an API key into two halves, held as user-name and password parts.
 */
namespace Jalvavik.Api.Auth.Identity.Dto;
/// <summary>
/// Request's api_token
/// </summary>
public class ApiBasicAuthCredentials
{
    public string UserNamePart { get; private set; }

    public string PasswordPart { get; private set; }

    /// <summary>
    /// Integer division rounds down, so a 5-character key splits 2 + 3 and the password part takes
    /// the odd character.
    /// </summary>
    public static ApiBasicAuthCredentials FromApiKey(string apiKey) => new()
    {
        UserNamePart = apiKey[..(apiKey.Length / 2)],
        PasswordPart = apiKey[(apiKey.Length / 2)..]
    };
}
