/*
 * Declares asynchronous storage of PermissionEntity, an account's text Content: one lookup by
 * account id that returns a single entity, single and batch creation, update, and deletion by id
 * or account id.
 */
using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiPermissionRepository
/// </summary>
internal interface IApiPermissionRepository
{
    Task<PermissionEntity> GetPermissionByAccountIdAsync(string accountId);
    Task<int> CreatePermissionAsync(PermissionEntity permission);
    Task<int> BatchCreatePermissionAsync(IEnumerable<PermissionEntity> permissions);
    Task<int> UpdatePermissionAsync(PermissionEntity permission);
    Task<int> DeletePermissionAsync(string id);
    Task<int> DeletePermissionByAccountIdAsync(string accountId);
}
