/*
 * Extends auth info with the projects linked to the caller. FromAuthResponse copies every field of
 * an existing auth response and attaches the given links.
 */
namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Auth info together with every project that has an account with the same email.
/// </summary>
public class ApiAuthWithLinkedProjectsResponse : ApiAuthResponse
{
    public required IEnumerable<ApiProjectLinkResponse> LinkedProjects { get; set; }

    /// <summary>
    /// Required members must all be set here or compilation fails; linkedProjects is stored without
    /// being materialized, so a lazy sequence is enumerated when read.
    /// </summary>
    public static ApiAuthWithLinkedProjectsResponse FromAuthResponse(ApiAuthResponse auth, IEnumerable<ApiProjectLinkResponse> linkedProjects) => new()
    {
        AccountId = auth.AccountId,
        AccountType = auth.AccountType,
        IsActive = auth.IsActive,
        Email = auth.Email,
        Phone = auth.Phone,
        Username = auth.Username,
        ApiKey = auth.ApiKey,
        ApiKeyAlias = auth.ApiKeyAlias,
        Project = auth.Project,
        ProjectId = auth.ProjectId,
        LinkedWorkspaces = auth.LinkedWorkspaces,
        Permissions = auth.Permissions,
        Token = auth.Token,
        LinkedProjects = linkedProjects
    };
}
