/*
 * Declares login, guest account generation, token-based lookup of auth info and swapping a token
 * to another project. It also inherits every member of IApiMetadataResolver.
 */
using System.Threading.Tasks;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

public interface IApiAuthService : IApiMetadataResolver
{
    Task<IApiResponse<ApiAuthResponse>> LoginAsync(string project, ApiPseudoLoginRequest request);

    Task<IApiResponse<ApiAuthResponse>> GenerateGuestAccountIfNotExistAsync(string project, string workspace, string accessToken);
    Task<IApiResponse<ApiAuthResponse>> GetAuthInfoWithTokenAsync(string project, string accessToken);
    Task<IApiResponse<ApiAuthWithLinkedProjectsResponse>> GetAuthInfoWithLinkedProjectsAsync(string project, string accessToken);
    /// <summary>
    /// The caller passes its current project and token along with the target project.
    /// </summary>
    Task<IApiResponse<ApiAuthResponse>> SwapTokenAsync(string currentProject, string currentToken, string targetProject);
}
