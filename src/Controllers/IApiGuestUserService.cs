/*
 * Contract that returns guest login details for a given workspace and token.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public interface IApiGuestUserService
    {
        public Task<IApiResponse<ApiLoginResponse>> GenerateGuestUserIfNotExistAsync(string workspace, string token);
    }
}
