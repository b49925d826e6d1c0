namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A new account together with the ids of the workspaces it is linked to once created.
/// </summary>
public class ApiCreateAccountWithLinkIdRequest : ApiCreateAccountRequest
{
    public string[] WorkspacesIds { get; set; } = [];
}
