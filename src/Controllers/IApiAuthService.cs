/*
 * Contract for logging into a workspace with a token, returning login details wrapped in an API
 * response.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;
using Microsoft.AspNetCore.Mvc;

namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public interface IApiAuthService
    {
        public Task<IApiResponse<ApiLoginResponse>> LoginAsync(string workspaceId, string token);
    }
}
