using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

/// <summary>
/// Token lifecycle: issue, resolve, extend and revoke.
/// </summary>
public interface IApiTokenService
{
    /// <summary>
    /// Issues a fresh access token for one device of an account within a project.
    /// </summary>
    Task<IApiResponse<ApiAccessTokenResponse>> RefreshTokenAsync(string device, string projectName, string accountId, AuthApiAccountType accountType);
    Task<IApiResponse<ApiAccessTokenResponse>> ResolveTokenAsync(string token);
    /// <summary>
    /// Pushes back the expiry of an existing token by one configured period rather than issuing a new one.
    /// </summary>
    Task<IApiResponse<ApiAccessTokenResponse>> ExtendTokenExpiryAsync(string token, string projectName, AuthApiAccountType accountType);
    Task<IApiResponseMessage> RevokeTokenAsync(string token);
}
