namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// The account counts of every project.
/// </summary>
internal class ApiStatsEntity
{
    public List<ApiProjectStatsEntity> Projects { get; set; } = new();
}
