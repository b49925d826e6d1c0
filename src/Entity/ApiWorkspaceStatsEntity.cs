namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// One workspace with the number of distinct accounts linked to it.
/// </summary>
internal class ApiWorkspaceStatsEntity
{
    public string WorkspaceId { get; set; }
    public string WorkspaceName { get; set; }
    public bool WorkspaceIsActive { get; set; }
    public int WorkspaceAccountCount { get; set; }
}
