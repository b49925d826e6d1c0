namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// An account together with its links to workspaces; the repository folds the joined rows of one
/// account into one entity.
/// </summary>
internal class AccountWithLinksEntity : AccountEntity
{
    /// <summary>
    /// Gets or sets the workspace links; empty for an account without links.
    /// </summary>
    public List<WorkspaceLinkEntity> WorkspaceLinks { get; set; } = new();
}
