/*
 * Declares listing, lookup, creation, update, deletion and activation toggling for projects.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

public interface IApiProjectService
{
    Task<IApiListResponse<ApiProjectResponse>> ListAsync();

    /// <summary>
    /// A project can be fetched by its name or by its id.
    /// </summary>
    Task<IApiResponse<ApiProjectResponse>> GetProjectAsync(string name);
    Task<IApiResponse<ApiProjectResponse>> GetProjectByIdAsync(string id);
    Task<IApiResponse<ApiProjectResponse>> CreateProjectAsync(ApiProjectRequest request);
    Task<IApiResponse<ApiProjectResponse>> UpdateProjectAsync(string id, ApiProjectRequest request);

    Task<IApiResponseMessage> DeleteProjectAsync(string id);
    Task<IApiResponseMessage> SetProjectActivationStateAsync(string id, bool isActive);
}
