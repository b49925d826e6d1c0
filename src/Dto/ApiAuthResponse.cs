namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// The outcome of a login, guest access or token swap: the complete account and the access token
/// issued to it. Also cached per token for the auth info endpoint.
/// </summary>
public class ApiAuthResponse : ApiCompleteAccountResponse
{
    public required ApiAccessTokenResponse Token { get; set; }

    public static ApiAuthResponse FromCompleteAccount(ApiCompleteAccountResponse account, ApiAccessTokenResponse token) => new()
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
        LinkedWorkspaces = account.LinkedWorkspaces,
        Permissions = account.Permissions,
        Token = token
    };
}
