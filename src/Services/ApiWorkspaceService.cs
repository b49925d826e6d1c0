/*
 * Lists, looks up, creates, renames, switches on and off, and deletes workspaces that belong to a
 * project, converting between request DTOs, WorkspaceEntity and response DTOs through the type
 * mapper. Methods that take a project name first resolve it through the project repository and
 * answer ResourceMissing when it is absent, while methods that take ids go straight to the
 * workspace repository. A workspace name may be used only once within a project: both create
 * methods and the update look for another workspace with that name under the same project id and
 * answer ConflictOccured. Repository writes report an affected count, and zero or less becomes
 * GeneralError rather than an exception.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Mapper;
using Jalvavik.Localization;

namespace Jalvavik.Api.Auth.Identity.Services
{
    internal class ApiWorkspaceService : IApiWorkspaceService
    {
        private readonly ITypeMapper _mapper;
        private readonly IApiWorkspaceRepository _workspaceRepository;
        /// <summary>
        /// Used only to turn a project name into its id; IsActive on the project is not checked
        /// anywhere in this class.
        /// </summary>
        private readonly IApiProjectRepository _projectRepository;

        public ApiWorkspaceService(ITypeMapper mapper, IApiWorkspaceRepository workspaceRepository, IApiProjectRepository projectRepository)
        {
            _mapper = mapper;
            _workspaceRepository = workspaceRepository;
            _projectRepository = projectRepository;
        }

        /// <summary>
        /// Lists all workspaces
        /// </summary>
        /// <param name="project">The project name</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiListResponse<ApiWorkspaceResponse>> ListAsync(string project)
        {
            // The project is matched by name only, so an inactive project still lists its
            // workspaces.
            ProjectEntity projectEntity = await _projectRepository.GetProjectByNameAsync(project);
            if (projectEntity != null)
            {
                IEnumerable<WorkspaceEntity> workspaces = await _workspaceRepository.GetAllWorkspacesAsync(projectEntity.Id);
                // The count is not checked, so a project with no workspaces still yields code
                // None.
                IList<ApiWorkspaceResponse> result = _mapper.MapManyFromModels<ApiWorkspaceResponse, WorkspaceEntity>(workspaces);

                return ApiResponseFactory.CreateListResponse(ResponseErrorCode.None, result);
            }
            // ResourceMissing here refers to the project; a project with no workspaces does not
            // reach this line.
            return ApiResponseFactory.CreateListResponse<ApiWorkspaceResponse>(ResponseErrorCode.ResourceMissing, TranslatorExtension.Translate("ApiWorkspaceService.ProjectNotFound"));
        }

        /// <summary>
        /// Gets workspace by name
        /// </summary>
        /// <param name="projectName">Workspace's project name</param>
        /// <param name="name">Workspace name</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponse<ApiWorkspaceResponse>> GetWorkspaceByProjectNameAsync(string projectName, string name)
        {
            ProjectEntity projectEntity= await _projectRepository.GetProjectByNameAsync(projectName);
            if( projectEntity != null)
            {
                // The lookup is scoped by the resolved project id, so the same name in another
                // project is not found.
                WorkspaceEntity workspace = await _workspaceRepository.GetWorkspaceByNameAsync(projectEntity.Id, name);
                if (workspace == null)
                {
                    // The code matches a missing project's response; only the message key tells
                    // the two cases apart.
                    return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.ResourceMissing, TranslatorExtension.Translate("ApiWorkspaceService.WorkspaceNotFound"));
                }

                ApiWorkspaceResponse result = _mapper.MapFromModel<ApiWorkspaceResponse, WorkspaceEntity>(workspace);
                return ApiResponseFactory.Create(ResponseErrorCode.None, result);
            }
            return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.ResourceMissing, TranslatorExtension.Translate("ApiWorkspaceService.ProjectNotFound"));
        }

        /// <summary>
        /// Gets workspace by name
        /// </summary>
        /// <param name="projectId">Workspace project identifier</param>
        /// <param name="name">Workspace name</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponse<ApiWorkspaceResponse>> GetWorkspaceByProjectIdAsync(string projectId, string name)
        {
            // The project id is not checked for existence, so an unknown project looks the same as
            // a missing workspace.
            WorkspaceEntity workspace = await _workspaceRepository.GetWorkspaceByNameAsync(projectId, name);
            if (workspace == null)
            {
                return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.ResourceMissing, TranslatorExtension.Translate("ApiWorkspaceService.WorkspaceNotFound"));
            }

            ApiWorkspaceResponse result = _mapper.MapFromModel<ApiWorkspaceResponse, WorkspaceEntity>(workspace);
            return ApiResponseFactory.Create(ResponseErrorCode.None, result);
        }

        /// <summary>
        /// Gets workspace by id
        /// </summary>
        /// <param name="id">Workspace identifier</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponse<ApiWorkspaceResponse>> GetWorkspaceByIdAsync(string id)
        {
            // The lookup is by id alone, with no project scope, so any project's workspace can be
            // returned.
            WorkspaceEntity workspace = await _workspaceRepository.GetWorkspaceByIdAsync(id);
            if (workspace == null)
            {
                return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.ResourceMissing, TranslatorExtension.Translate("ApiWorkspaceService.WorkspaceNotFound"));
            }

            ApiWorkspaceResponse result = _mapper.MapFromModel<ApiWorkspaceResponse, WorkspaceEntity>(workspace);
            return ApiResponseFactory.Create(ResponseErrorCode.None, result);
        }

        /// <summary>
        /// Creates workspace
        /// </summary>
        /// <param name="request">Associated request</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponseMessage> CreateWorkspaceAsync(ApiWorkspaceRequest request)
        {
            // The duplicate check uses request.ProjectId as given, without confirming that the
            // project exists.
            WorkspaceEntity exist = await _workspaceRepository.GetWorkspaceByNameAsync(request.ProjectId, request.Name);
            if (exist == null)
            {
                WorkspaceEntity entity = _mapper.MapToModel<ApiWorkspaceRequest, WorkspaceEntity>(request);
                // Failure returns GeneralError without a message; success returns no workspace
                // data, only the code.
                ResponseErrorCode code = await _workspaceRepository.CreateWorkspaceAsync(entity) > 0 ? ResponseErrorCode.None : ResponseErrorCode.GeneralError;
                return ApiResponseFactory.Create(code);
            }
            // The requested name is formatted into the localized conflict message.
            return ApiResponseFactory.Create(ResponseErrorCode.ConflictOccured, TranslatorExtension.TranslateFmt("ApiWorkspaceService.WorkspaceAlreadyExist", request.Name));
        }

        /// <summary>
        /// Creates workspace
        /// </summary>
        /// <param name="request">Associated request</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponse<ApiWorkspaceResponse>> CreateWorkspaceAsync(ApiProjectWorkspaceRequest request)
        {
            // request.Project holds a project name, resolved here to the id used for storage.
            ProjectEntity projectEntity = await _projectRepository.GetProjectByNameAsync(request.Project);
            if(projectEntity != null)
            {
                WorkspaceEntity exist = await _workspaceRepository.GetWorkspaceByNameAsync(projectEntity.Id, request.Name);
                if (exist == null)
                {
                    // Rebuilding an ApiWorkspaceRequest reuses the same mapping as the other
                    // overload, with the project id taken from the resolved entity rather than
                    // from the caller.
                    ApiWorkspaceRequest workspaceRequest = new ApiWorkspaceRequest()
                    {
                        Name = request.Name,
                        Description = request.Description,
                        ProjectId = projectEntity.Id
                    };
                    WorkspaceEntity entity = _mapper.MapToModel<ApiWorkspaceRequest, WorkspaceEntity>(workspaceRequest);
                    if (await _workspaceRepository.CreateWorkspaceAsync(entity) <= 0)
                    {
                        // The typed failure response carries no message.
                        return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.GeneralError, (string)null);
                    }

                    // The response is mapped from the same entity instance that was passed to the
                    // repository for creation.
                    ApiWorkspaceResponse apiWorkspaceResponse = _mapper.MapFromModel<ApiWorkspaceResponse, WorkspaceEntity>(entity);
                    return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.None, apiWorkspaceResponse);
                }
                return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.ConflictOccured, TranslatorExtension.TranslateFmt("ApiWorkspaceService.WorkspaceAlreadyExist", request.Name));
            }
            return ApiResponseFactory.Create<ApiWorkspaceResponse>(ResponseErrorCode.ResourceMissing, TranslatorExtension.Translate("ApiWorkspaceService.ProjectNotFound"));
        }

        /// <summary>
        /// Deletes workspace
        /// </summary>
        /// <param name="id">Workspace identifier</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponseMessage> DeleteWorkspaceAsync(string id)
        {
            // No prior lookup is made, so an unknown id yields GeneralError rather than
            // ResourceMissing whenever the repository reports zero rows.
            ResponseErrorCode code = await _workspaceRepository.DeleteWorkspaceAsync(id) > 0 ? ResponseErrorCode.None : ResponseErrorCode.GeneralError;
            return ApiResponseFactory.Create(code);
        }

        /// <summary>
        /// Sets the activation state of a workspace
        /// </summary>
        /// <param name="id">Workspace identifier</param>
        /// <param name="isActive">Activation state to set</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponseMessage> SetWorkspaceActivationStateAsync(string id, bool isActive)
        {
            WorkspaceEntity workspace = await _workspaceRepository.GetWorkspaceByIdAsync(id);
            if(workspace != null)
            {
                // The write happens even when the state already matches, and UpdatedAt is
                // refreshed either way.
                workspace.IsActive = isActive;
                workspace.UpdatedAt = DateTime.Now;
                ResponseErrorCode errorCode = await _workspaceRepository.UpdateWorkspaceAsync(workspace) > 0 ? ResponseErrorCode.None : ResponseErrorCode.GeneralError;
                return ApiResponseFactory.Create(errorCode);
            }
            // A missing workspace is reported as GeneralError with the not-found message, not as
            // ResourceMissing.
            return ApiResponseFactory.Create(ResponseErrorCode.GeneralError, TranslatorExtension.Translate("ApiWorkspaceService.WorkspaceNotFound"));
        }

        /// <summary>
        /// Updates workspace
        /// </summary>
        /// <param name="id">Workspace identifier</param>
        /// <param name="request">Associated request</param>
        /// <returns>IApiResponse</returns>
        public async Task<IApiResponseMessage> UpdateWorkspaceAsync(string id, ApiWorkspaceRequest request)
        {
            // Renaming follows the create methods' rule: a name is used once within a project.
            WorkspaceEntity workspace = await _workspaceRepository.GetWorkspaceByIdAsync(id);
            if (workspace != null)
            {
                // The duplicate check is scoped to the stored workspace's project, and
                // request.ProjectId is ignored. For example, renaming workspace A to its own
                // current name finds A itself and passes the check below, while renaming it to the
                // name of workspace B in the same project finds B and is refused.
                WorkspaceEntity exist = await _workspaceRepository.GetWorkspaceByNameAsync(workspace.ProjectId, request.Name);
                if (exist != null && exist.Id != workspace.Id)
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.ConflictOccured, TranslatorExtension.TranslateFmt("ApiWorkspaceService.WorkspaceAlreadyExist", request.Name));
                }
                // Only the name, description and timestamp change; ProjectId and IsActive keep
                // their stored values.
                workspace.Name = request.Name;
                workspace.Description = request.Description;
                workspace.UpdatedAt = DateTime.Now;
                ResponseErrorCode errorCode = await _workspaceRepository.UpdateWorkspaceAsync(workspace) > 0 ? ResponseErrorCode.None : ResponseErrorCode.GeneralError;
                return ApiResponseFactory.Create(errorCode);
            }
            // As in the activation method, a missing workspace gives GeneralError with the
            // not-found message.
            return ApiResponseFactory.Create(ResponseErrorCode.GeneralError, TranslatorExtension.Translate("ApiWorkspaceService.WorkspaceNotFound"));
        }
    }
}
