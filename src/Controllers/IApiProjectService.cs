/*
 * Contract for project management: create, fetch by name, update and delete by id, and toggle
 * activation. Create, fetch and update wrap a ProjectResponse; delete and activation calls return
 * only a message.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public interface IApiProjectService
    {
        public Task<IApiResponse<ProjectResponse>> CreateProjectAsync(ProjectRequest request);

        public Task<IApiResponse<ProjectResponse>> GetProjectAsync(string name);

        public Task<IApiResponse<ProjectResponse>> UpdateProjectAsync(string id, ProjectRequest request);

        public Task<IApiResponseMessage> DeleteProjectAsync(string id);

        public Task<IApiResponseMessage> SetProjectActivationStateAsync(string id, bool isActive);

    }
}
