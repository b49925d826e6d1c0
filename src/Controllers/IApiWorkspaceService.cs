/*
 * Contract for workspace management: create, fetch by name, update and delete by id, and toggle
 * activation. Create, fetch and update wrap a WorkspaceResponse, while delete and activation
 * return only a message.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;


namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public interface IApiWorkspaceService
    {
        public Task<IApiResponse<WorkspaceResponse>> CreateWorkspaceAsync(WorkspaceRequest request);

        public Task<IApiResponse<WorkspaceResponse>> GetWorkspaceAsync(string name);

        public Task<IApiResponse<WorkspaceResponse>> UpdateWorkspaceAsync(string id, WorkspaceRequest request);

        public Task<IApiResponseMessage> DeleteWorkspaceAsync(string id);

        public Task<IApiResponseMessage> SetWorkspaceActivationStateAsync(string id, bool isActive);
    }
}
