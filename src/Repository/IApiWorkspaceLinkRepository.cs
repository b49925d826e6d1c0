/*
 * Declares asynchronous storage of WorkspaceLinkEntity rows that tie an account to a workspace:
 * lookups by workspace or account ids, single and batch creation, and deletion by id.
 */
using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiWorkspaceLinkRepository
/// </summary>
internal interface IApiWorkspaceLinkRepository
{
    /// <summary>
    /// Because of params, callers can pass one id, several ids or an array.
    /// </summary>
    Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByWorkspaceIdAsync(params string[] workspaceIds);
    Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByAccountIdAsync(params string[] accountIds);
    Task<int> CreateWorkspaceLinkAsync(WorkspaceLinkEntity workspaceLink);
    Task<int> BatchCreateWorkspaceLinkAsync(IEnumerable<WorkspaceLinkEntity> workspaceLinks);
    Task<int> DeleteWorkspaceLinkAsync(string id);
}
