/*
 * Defines the fixed set of account types as typed-string instances. Each one is created once
 * through Init with its wire value and goes to and from JSON through the typed-string converter.
 */
using System.Text.Json.Serialization;
using Jalvavik.Api.Core.Types;

namespace Jalvavik.Api.Auth.Identity.Abstract;

[JsonConverter(typeof(TypedStringJsonConverter<AuthApiAccountType>))]
public sealed class AuthApiAccountType : TypedString<AuthApiAccountType>
{
    public static readonly AuthApiAccountType Root = Init("root");
    public static readonly AuthApiAccountType Admin = Init("admin");
    public static readonly AuthApiAccountType Standard = Init("standard");
    public static readonly AuthApiAccountType ApiKey = Init("api_key");
    public static readonly AuthApiAccountType OAuth2 = Init("oauth2");
    public static readonly AuthApiAccountType Auth2fa = Init("2fa");
    public static readonly AuthApiAccountType Guest = Init("guest");

    /// <summary>
    /// Returns every registered type except Root, in the order EnumerateTypes yields them.
    /// </summary>
    public static AuthApiAccountType[] GetAccountTypes() =>
        EnumerateTypes<AuthApiAccountType>().Where(t => t != Root).ToArray();
}
