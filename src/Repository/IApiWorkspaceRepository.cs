/*
 * Declares asynchronous storage of WorkspaceEntity within projects; the single lookups return a
 * nullable entity, so callers must handle a missing workspace, and the name lookup is limited to
 * one project id.
 */
using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiWorkspaceRepository
/// </summary>
internal interface IApiWorkspaceRepository
{
    Task<IEnumerable<WorkspaceEntity>> GetAllWorkspacesAsync(string projectId);
    Task<WorkspaceEntity?> GetWorkspaceByIdAsync(string id);
    Task<WorkspaceEntity?> GetWorkspaceByNameAsync(string projectId, string name);
    Task<int> CreateWorkspaceAsync(WorkspaceEntity workspace);
    Task<int> UpdateWorkspaceAsync(WorkspaceEntity workspace);
    Task<int> DeleteWorkspaceAsync(string id);
}
