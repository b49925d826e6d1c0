/*
 * Carries an OAuth account login between steps: device, metadata, front-end redirect, state and
 * auth data. The With methods change this same instance and return it, so calls can be chained,
 * but no copy is made.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.OAuth2;

public sealed class OAuthAccountMemoryStorage : BaseApiResponseDto
{
    public required string Device { get; set; }
    public required string Metadata { get; set; }

    public required string FrontEndRedirectUrl { get; set; }
    public required OAuthAccountState State { get; set; }

    /// <summary>
    ///     Used in serialization 
    /// </summary>
    public string StateStr => State.ToString();
    public required ApiAuthResponse AuthData { get; set; }

    /// <summary>
    /// Because it returns this, the updated State is also what StateStr reports afterwards.
    /// </summary>
    public OAuthAccountMemoryStorage WithUpdatedState(OAuthAccountState state)
    {
        State = state;
        return this;
    }

    public OAuthAccountMemoryStorage WithUpdatedDevice(string device)
    {
        Device = device;
        return this;
    }

    public OAuthAccountMemoryStorage WithUpdatedAuthData(ApiAuthResponse authData)
    {
        AuthData = authData;
        return this;
    }
}
