/*
 * Maps workspaces both ways between the entity, the request and the response.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Auth.Identity.Repository.Mapper.Cases;

internal class ApiWorkspaceMapperCase : IBidirectionalMapperCase<ApiWorkspaceRequest, ApiWorkspaceResponse, WorkspaceEntity>
{
    /// <summary>
    /// The response copies the id, project id, name, description and active flag, and leaves out
    /// the created and updated timestamps.
    /// </summary>
    public ApiWorkspaceResponse MapFromModel(WorkspaceEntity entity, object? context)
    {
        return new ApiWorkspaceResponse
        {
            Id = entity.Id,
            ProjectId = entity.ProjectId,
            Description = entity.Description,
            IsActive = entity.IsActive,
            Name = entity.Name,
        };
    }

    /// <summary>
    /// A new workspace gets a fresh GUID id and starts active. It takes the project id from the
    /// request exactly as given, and both timestamps use local time.
    /// </summary>
    public WorkspaceEntity MapToModel(ApiWorkspaceRequest request, object? context)
    {
        return new WorkspaceEntity
        {
            Id = Guid.NewGuid().ToString(),
            ProjectId = request.ProjectId,
            Name = request.Name,
            Description = request.Description,
            IsActive = true,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        };
    }
}
