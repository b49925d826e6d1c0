using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Reads the account counts of every project and of each of its workspaces.
/// </summary>
internal interface IApiStatsRepository
{
    Task<ApiStatsEntity> ApiGetCountsAsync();
}
