namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// Class WorkspaceLinkEntity
/// </summary>
internal class WorkspaceLinkEntity()
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>The id.</value>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the workspace id.
    /// </summary>
    /// <value>The workspace id.</value>
    public string WorkspaceId { get; set; }

    /// <summary>
    /// Gets or sets the name of the workspace.
    /// </summary>
    /// <value>The name of the workspace.</value>
    public string WorkspaceName { get; set; }

    /// <summary>
    /// Gets or sets the description of the workspace.
    /// </summary>
    /// <value>The description of the workspace.</value>
    public string? WorkspaceDescription { get; set; }

    /// <summary>
    /// Gets or sets whether the workspace is active.
    /// </summary>
    /// <value>The workspace is active.</value>
    public bool WorkspaceIsActive { get; set; }

    /// <summary>
    /// Gets or sets the account id.
    /// </summary>
    /// <value>The account id.</value>
    public string AccountId { get; set; }

    /// <summary>
    /// Gets or sets the created at.
    /// </summary>
    /// <value>The created at.</value>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the updated at.
    /// </summary>
    /// <value>The updated at.</value>
    public DateTime UpdatedAt { get; set; }
}
