/*
 * Holds the per-request account data: project, account type, permission scopes, linked workspaces
 * and projects, and custom data. Its checks throw ApiForbiddenException when the account may not
 * reach a resource. Each check either returns normally, or returns the matching workspace link, or
 * throws, so callers use it as a guard before acting on a resource.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Abstract;

public class AuthContextMetaData : IAuthContextMetaData
{
    public required Dictionary<string, string> Permissions { get; set; }

    public required string ProjectId { get; set; }

    public required string Project { get; set; }

    public required string AccountId { get; set; }

    public required AuthApiAccountType AccountType { get; set; }

    public required IEnumerable<ApiWorkspaceLinkResponse> LinkedWorkspaces { get; set; }

    public required IEnumerable<ApiProjectLinkResponse> LinkedProjects { get; set; }

    public required object Custom { get; set; }

    /// <summary>
    /// Root passes without any listed types. For every other type, a null or empty list is itself a
    /// refusal, so calling this with no arguments admits only Root. For example, a Standard account
    /// passes RequireAccountAccess(Admin, Standard) but fails RequireAccountAccess(Admin).
    /// </summary>
    public void RequireAccountAccess(params AuthApiAccountType[] requiredAccountTypes)
    {
        if (AccountType == AuthApiAccountType.Root) return;
        if (requiredAccountTypes is not { Length: > 0 })
            throw new ApiForbiddenException("No account types specified for access requirement");


        if (!requiredAccountTypes.Contains(AccountType))
            throw new ApiForbiddenException("Unauthorized resource access");
    }

    /// <summary>
    /// A reference that fails IsValidStr is refused outright. One that IsValidUUID accepts is
    /// compared with ProjectId, and anything else with the Project name, using exact,
    /// case-sensitive equality. Only the current project is checked here, not LinkedProjects.
    /// </summary>
    public void ValidateProjectLink(string projectRef)
    {
        if (!projectRef.IsValidStr())
            throw new ApiForbiddenException($"ProjectRef: {projectRef} is not linked to account");

        if (projectRef.IsValidUUID())
        {
            if (ProjectId != projectRef)
                throw new ApiForbiddenException($"ProjectId: {projectRef} is not linked to account");
        }
        else
        {
            if (Project != projectRef)
                throw new ApiForbiddenException($"Project: {projectRef} is not linked to account");
        }
    }

    /// <summary>
    /// Uses the same id-or-name split as ValidateProjectLink but searches LinkedWorkspaces and
    /// returns the first match, so duplicate names resolve to the earliest entry.
    /// </summary>
    public ApiWorkspaceLinkResponse ValidateWorkspaceLink(string workspaceRef)
    {
        if (!workspaceRef.IsValidStr())
            throw new ApiForbiddenException($"WorkspaceRef: {workspaceRef} is not linked to account");

        if (workspaceRef.IsValidUUID())
        {
            var workspace = LinkedWorkspaces.FirstOrDefault(w => w.WorkspaceId == workspaceRef);
            if (workspace is null)
                throw new ApiForbiddenException($"WorkspaceId: {workspaceRef} is not linked to account");
            return workspace;
        }
        else
        {
            var workspace = LinkedWorkspaces.FirstOrDefault(w => w.WorkspaceName == workspaceRef);
            if (workspace is null)
                throw new ApiForbiddenException($"Workspace: {workspaceRef} is not linked to account");
            return workspace;
        }
    }
}
