namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// Class WorkspaceEntity
/// </summary>
internal class WorkspaceEntity()
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>The id.</value>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the project id.
    /// </summary>
    /// <value>The project id.</value>
    public string ProjectId { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    /// <value>The description.</value>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the is active.
    /// </summary>
    /// <value>The is active.</value>
    public bool IsActive { get; set; }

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
