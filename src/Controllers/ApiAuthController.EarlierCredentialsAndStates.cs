using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Services.Contracts;
using Jalvavik.Api.Auth.Identity.Services.Core;
using Jalvavik.Api.Auth.Tokens.Abstract;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Utils.Models;

namespace Jalvavik.Api.Auth.Identity.Controllers;

[ProducesResponseType(404, Type = typeof(IApiResponseMessage))]
[ProducesResponseType(401, Type = typeof(IApiResponseMessage))]
[ProducesResponseType(403, Type = typeof(IApiResponseMessage))]
[ProducesResponseType(400)]
public partial class ApiAuthController : BaseTokenProtectedController
{
    /// <summary>
    /// Sets (approves) password for a account
    /// </summary>
    /// <remarks>Must be Setter-Admin account that has atleast same project and workspace as target account</remarks>
    /// <param name="accountId"></param>
    /// <param name="project"></param>
    /// <param name="workspace"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    public async Task<IActionResult> SetAccountCredentialsAsync(string accountId, string project, string workspace, [FromBody] ApiSetAccountCredentialsRequest request)
    {
        // Setter and target must both belong to the given project and workspace. ProjectName and
        // AccountType stay null because the operation applies to an existing account, not one
        // being created.
        AuthOperationConstraints constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.Existing,
            TargetAccountId = accountId,
            ProjectName = null,
            AccountType = null,
            Constraints = new (SetterConstrainType, string)[]
            {
                new (SetterConstrainType.SetterHasProject, project),
                new (SetterConstrainType.SetterHasWorkspace, workspace),
                new (SetterConstrainType.TargetHasProject, project),
                new (SetterConstrainType.TargetHasWorkspace, workspace),
            }
        };

        var result = await _accountService.SetAccountCredentialsAsync(accountId, request.Password, constraints);
        return result.AsActionResult();
    }

    /// <summary>
    /// Sets (approves) password for a account
    /// </summary>
    /// <remarks>Must be Setter-Admin account that has allowed permissions on active project</remarks>
    /// <param name="accountId"></param>
    /// <param name="project"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    public async Task<IActionResult> SetAccountCredentialsAsync(string accountId, string project, [FromBody] ApiSetAccountCredentialsRequest request)
    {
        // This overload checks only that both accounts share the project. With no workspace
        // constraints, an admin can act across all workspaces of that project.
        AuthOperationConstraints constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.Existing,
            TargetAccountId = accountId,
            ProjectName = null,
            AccountType = null,
            Constraints = new (SetterConstrainType, string)[]
            {
                new (SetterConstrainType.SetterHasProject, project),
                new (SetterConstrainType.TargetHasProject, project),
            }
        };

        var result = await _accountService.SetAccountCredentialsAsync(accountId, request.Password, constraints);
        return result.AsActionResult();
    }

    /// <summary>
    /// Sets credentials for self
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public async Task<IActionResult> SetAccountCredentialsAsync([FromBody] ApiSetAccountCredentialsRequest request)
    {
        // Null constraints: the caller acts on their own id taken from the token. No project or
        // workspace membership is checked for a self change.
        var result = await _accountService.SetAccountCredentialsAsync(MetaData.AccountId, request.Password, null);
        return result.AsActionResult();
    }

    /// <summary>
    /// Sets account type for a account
    /// </summary>
    /// <remarks>Must be Setter-Admin of the account's project</remarks>
    /// <param name="accountId"></param>
    /// <param name="project"></param>
    /// <param name="accountType"></param>
    /// <returns></returns>
    public async Task<IActionResult> SetAccountTypeAsync(string accountId, string project, string accountType)
    {
        // Changing one's own type is refused before any lookup, so a caller cannot raise or lower
        // their own rights. The check is an exact, case-sensitive string match of the two account
        // ids.
        if (MetaData.AccountId == accountId) return ApiResponseFactory.Create(ResponseErrorCode.AccessForbidden, "Account can not change own account type").AsActionResult();

        // Which types may be assigned depends on both the project and the caller's own account
        // type. A caller can only hand out the types configured for their role in that project.
        var targetAccountTypes = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType);

        // The match ignores case, so "admin" and "Admin" select the same type. An empty or invalid
        // accountType never matches and yields null.
        var targetAccountType = targetAccountTypes.FirstOrDefault(type => accountType.IsValidStr() && accountType.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase));

        // A null result means the type is unknown or not allowed for this caller. This path
        // throws, so it answers 400, rather than returning a service result.
        if (targetAccountType is null) throw new ApiBadRequestException("Invalid account type");

        // The target type is already checked above. These constraints only tie both accounts to
        // the project, and AccountType stays null because the target already exists.
        AuthOperationConstraints constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.Existing,
            TargetAccountId = accountId,
            ProjectName = null,
            AccountType = null,
            Constraints = new (SetterConstrainType, string)[]
            {
                new (SetterConstrainType.SetterHasProject, project),
                new (SetterConstrainType.TargetHasProject, project),
            }
        };

        var serviceResponse = await _accountService.SetAccountTypeAsync(accountId, targetAccountType, constraints);

        return serviceResponse.AsActionResult();
    }

    /// <summary>
    /// Sets account activation state
    /// </summary>
    /// <remarks>Must be Setter-Admin account that has atleast same project and workspace as target account</remarks>
    /// <param name="accountId"></param>
    /// <param name="project"></param>
    /// <param name="workspace"></param>
    /// <param name="isActive"></param>
    /// <returns></returns>
    public async Task<IActionResult> SetAccountActivationStateAsync(string accountId, string project, string workspace, bool isActive)
    {
        // Same four-way membership rule as the workspace-scoped credential setter. Both accounts
        // need the project and the workspace.
        AuthOperationConstraints constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.Existing,
            TargetAccountId = accountId,
            ProjectName = null,
            AccountType = null,
            Constraints = new (SetterConstrainType, string)[]
            {
                new (SetterConstrainType.SetterHasProject, project),
                new (SetterConstrainType.SetterHasWorkspace, workspace),
                new (SetterConstrainType.TargetHasProject, project),
                new (SetterConstrainType.TargetHasWorkspace, workspace),
            }
        };

        var result = await _accountService.SetAccountActivationStateAsync(accountId, isActive, constraints);
        return result.AsActionResult();
    }

    /// <summary>
    /// Sets account activation state
    /// </summary>
    /// <remarks>Must be Setter-Admin account that has allowed permissions on active project</remarks>
    /// <param name="accountId"></param>
    /// <param name="project"></param>
    /// <param name="isActive"></param>
    /// <returns></returns>
    public async Task<IActionResult> SetAccountActivationStateAsync(string accountId, string project, bool isActive)
    {
        // Project-only scope, so this activation change is not limited to any workspace.
        AuthOperationConstraints constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.Existing,
            TargetAccountId = accountId,
            ProjectName = null,
            AccountType = null,
            Constraints = new (SetterConstrainType, string)[]
            {
                new (SetterConstrainType.SetterHasProject, project),
                new (SetterConstrainType.TargetHasProject, project),
            }
        };

        var result = await _accountService.SetAccountActivationStateAsync(accountId, isActive, constraints);
        return result.AsActionResult();
    }

    /// <summary>
    /// Removes link of account to a workspace in a project
    /// </summary>
    /// <remarks>Must be an Admin account</remarks>
    /// <param name="accountId"></param>
    /// <param name="project"></param>
    /// <param name="workspace"></param>
    /// <returns></returns>
    public async Task<IActionResult> RemoveWorkspaceLinkAsync(string accountId, string project, string workspace)
    {
        // This throws unless the caller is an Admin. No project or workspace constraints are built
        // here, so any scoping is left to the service.
        MetaData.RequireAccountAccess(AuthApiAccountType.Admin);
        return (await _accountService.RemoveWorkspaceLinkAsync(accountId, project, workspace)).AsActionResult();
    }

    /// <summary>
    /// Requests the purge of an account
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<IActionResult> AccountPurgeAsync(string id)
    {
        // The caller's id goes along as the requester. This only queues the purge and does not
        // remove the account in this call.
        return (await _projectPurgeService.RequestPurgeAsync(id, MetaData.AccountId)).AsActionResult();
    }
    /// <summary>
    /// Revokes a temporary account credential
    /// </summary>
    /// <param name="credentialId"></param>
    /// <returns></returns>
    public async Task<IActionResult> RevokeTemporaryCredentialAsync(string credentialId)
    {
        // The caller's own id is passed with the credential id, so the revocation is tied to the
        // caller's account.
        return (await _accountService.RevokeTemporaryCredentialAsync(MetaData.AccountId, credentialId)).AsActionResult();
    }
}
