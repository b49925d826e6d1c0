namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// A row of ProjectPurge: one scheduled purge of a project. Status is "pending", "cancelled" or
/// "completed"; the row stays after completion as the audit record.
/// </summary>
internal class ProjectPurgeEntity
{
    public string Id { get; set; }
    public string ProjectId { get; set; }
    public string ProjectName { get; set; }
    public string Status { get; set; }
    public string RequestedByAccountId { get; set; }
    public DateTime RequestedAt { get; set; }
    public DateTime PurgeAt { get; set; }

    /// <summary>
    /// The project's active state before the purge was requested, restored on cancel.
    /// </summary>
    public bool WasActive { get; set; }

    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
