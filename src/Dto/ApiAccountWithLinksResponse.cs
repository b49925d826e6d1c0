namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// An account listed with the workspaces it is linked to.
/// </summary>
public class ApiAccountWithLinksResponse : ApiAccountResponse
{
    public required List<ApiWorkspaceLinkResponse> LinkedWorkspaces { get; set; }
}
