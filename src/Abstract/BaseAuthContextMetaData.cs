/*
 * Holds the caller's project, account type, permissions and linked workspaces, and checks requests
 * against them. Each check either returns normally or throws ApiForbiddenException. Project and
 * workspace references that look like a UUID are matched against the id; any other reference is
 * matched against the name.
 */
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Abstract;

public abstract class BaseAuthContextMetaData : IAuthContextMetaData
{
    public required Dictionary<string, string> Permissions { get; set; }

    public required string ProjectId { get; set; }
    public required string Project { get; set; }
    public required string AccountId { get; set; }
    public required AuthApiAccountType AccountType { get; set; }
    public required IEnumerable<ApiWorkspaceLinkResponse> LinkedWorkspaces { get; set; }

    public void RequireAccountAccess(params AuthApiAccountType[] requiredAccountTypes)
    {
        // Root accounts return before the argument list is examined, so even a null or empty list
        // lets them through. For any other account, a null or empty list is refused.
        if (AccountType == AuthApiAccountType.Root)
            return;

        if (requiredAccountTypes == null || !requiredAccountTypes.Any())
            throw new ApiForbiddenException("No account types specified for access requirement");

        if (!requiredAccountTypes.Contains(AccountType))
            throw new ApiForbiddenException("Unauthorized resource access");
    }

    public void ValidateProjectLink(string projectRef)
    {
        if (!projectRef.IsValidStr())
            throw new ApiForbiddenException($"ProjectRef: {projectRef} is not linked to account");

        // A UUID-shaped reference is compared only with ProjectId, and anything else only with
        // Project. A name therefore never matches an id, even if the two values are equal.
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

    public ApiWorkspaceLinkResponse ValidateWorkspaceLink(string workspaceRef)
    {
        if (!workspaceRef.IsValidStr())
            throw new ApiForbiddenException($"WorkspaceRef: {workspaceRef} is not linked to account");

        if (workspaceRef.IsValidUUID())
        {
            // Returns the first linked workspace whose id matches; any later duplicates are
            // ignored.
            var workspace = LinkedWorkspaces.FirstOrDefault(w => w.WorkspaceId == workspaceRef);
            if (workspace == null)
                throw new ApiForbiddenException($"WorkspaceId: {workspaceRef} is not linked to account");

            return workspace;
        }
        else
        {
            // Does the same lookup by WorkspaceName for references that are not UUID-shaped, again
            // taking the first match.
            var workspace = LinkedWorkspaces.FirstOrDefault(w => w.WorkspaceName == workspaceRef);
            if (workspace == null)
                throw new ApiForbiddenException($"Workspace: {workspaceRef} is not linked to account");

            return workspace;
        }
    }
}
