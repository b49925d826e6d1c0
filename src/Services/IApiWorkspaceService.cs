/*
 * Declares listing, lookup, creation, update, deletion and activation toggling for workspaces
 * within projects.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

public interface IApiWorkspaceService
{
    Task<IApiListResponse<ApiWorkspaceResponse>> ListAsync(string project);
    
    /// <summary>
    /// A workspace is looked up by name within a project that is identified by name or by id, or
    /// directly by its own id.
    /// </summary>
    Task<IApiResponse<ApiWorkspaceResponse>> GetWorkspaceByProjectNameAsync(string projectName, string name);
    Task<IApiResponse<ApiWorkspaceResponse>> GetWorkspaceByProjectIdAsync(string projectId, string name);
    Task<IApiResponse<ApiWorkspaceResponse>> GetWorkspaceByIdAsync(string id);
    /// <summary>
    /// This overload returns only a message, while the ApiProjectWorkspaceRequest overload returns
    /// the created workspace.
    /// </summary>
    Task<IApiResponseMessage> CreateWorkspaceAsync(ApiWorkspaceRequest request);
    Task<IApiResponse<ApiWorkspaceResponse>> CreateWorkspaceAsync(ApiProjectWorkspaceRequest request);

    Task<IApiResponseMessage> DeleteWorkspaceAsync(string id);
    Task<IApiResponseMessage> SetWorkspaceActivationStateAsync(string id, bool isActive);

    Task<IApiResponseMessage> UpdateWorkspaceAsync(string id, ApiWorkspaceRequest request);
}
