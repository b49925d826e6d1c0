namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// One project with its account count and the counts of its workspaces; the column names are the
/// aliases of the stats query.
/// </summary>
internal class ApiProjectStatsEntity
{
    public string ProjectId { get; set; }
    public string ProjectName { get; set; }
    public bool ProjectIsActive { get; set; }
    public int ProjectAccountCount { get; set; }
    public List<ApiWorkspaceStatsEntity> Workspaces { get; set; } = new();
}
