using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Scheduled project purges, and the deletion of everything a project owns.
/// </summary>
internal interface IApiProjectPurgeRepository
{
    Task<ProjectPurgeEntity?> GetPendingPurgeAsync(string projectId);
    Task<ProjectPurgeEntity?> GetLatestPurgeAsync(string projectId);
    Task<IEnumerable<ProjectPurgeEntity>> GetDuePurgesAsync(DateTime now, int limit);
    Task<IReadOnlyList<string>> GetProjectAccountIdsAsync(string projectId);
    Task<int> CreatePurgeAsync(ProjectPurgeEntity purge);
    Task<int> UpdatePurgeAsync(ProjectPurgeEntity purge);
    Task DeleteProjectDataAsync(string projectId);
}
