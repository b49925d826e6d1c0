namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// The link columns of an account query, aliased with a "Link" prefix so they do not collide with
/// the account's own columns; they are null when the account has no link.
/// </summary>
internal class WorkspaceLinkEntityRaw
{
    public string? LinkId { get; set; }
    public string? LinkAccountId { get; set; }
    public string? LinkWorkspaceId { get; set; }
    public string? LinkWorkspaceName { get; set; }
    public string? LinkWorkspaceDescription { get; set; }
    public DateTime LinkCreatedAt { get; set; }
    public DateTime LinkUpdatedAt { get; set; }

    public WorkspaceLinkEntity ToWorkspaceLinkEntity()
    {
        return new WorkspaceLinkEntity
        {
            Id = LinkId,
            AccountId = LinkAccountId,
            WorkspaceId = LinkWorkspaceId,
            WorkspaceName = LinkWorkspaceName,
            WorkspaceDescription = LinkWorkspaceDescription,
            CreatedAt = LinkCreatedAt,
            UpdatedAt = LinkUpdatedAt
        };
    }
}
