/*
 * Holds an OAuth2 token response. JsonPropertyName maps the snake_case fields such as access_token
 * and expires_in onto these properties.
 */
using System.Text.Json.Serialization;

namespace Jalvavik.Api.Auth.Identity.OAuth2;

public sealed class OAuth2CallbackToken
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    /// <summary>
    /// Because the type is a non-nullable int, a missing field deserializes to 0.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }
    
    [JsonPropertyName("id_token")]
    public string? IdToken { get; set; }
}
