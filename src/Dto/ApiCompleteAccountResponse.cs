namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// An account with its active workspace links and its effective permissions (name to "CRUD"
/// scope). IsActive is false when the account or its project is deactivated.
/// </summary>
public class ApiCompleteAccountResponse : ApiAccountResponse
{
    public required IEnumerable<ApiWorkspaceLinkResponse> LinkedWorkspaces { get; set; }

    public required Dictionary<string, string> Permissions { get; set; }

    /// <summary>
    /// Copies the account; links and permissions start empty and are filled in by the caller.
    /// </summary>
    public static ApiCompleteAccountResponse FromAccount(ApiAccountResponse account) => new()
    {
        AccountId = account.AccountId,
        AccountType = account.AccountType,
        IsActive = account.IsActive,
        Email = account.Email,
        Phone = account.Phone,
        Username = account.Username,
        ApiKey = account.ApiKey,
        ApiKeyAlias = account.ApiKeyAlias,
        Project = account.Project,
        ProjectId = account.ProjectId,
        LinkedWorkspaces = [],
        Permissions = []
    };
}
