/*
 * HTTP endpoints for workspaces and for accounts and API keys tied to them, plus account creation,
 * temporary-credential revocation and workspace CRUD. Each action is a thin wrapper. Route
 * attributes gate it by permission and feature, some actions also check the caller's access
 * through MetaData, and the work is passed to _accountService or _workspaceService. Every result
 * goes back through AsActionResult. The create actions first build AuthOperationConstraints from
 * the caller's identity in MetaData. These list the project, and where relevant the workspace,
 * that the setting account is required to have.
 */
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Core.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvavik.Api.Auth.Identity.Controllers;

public partial class ApiAuthController : BaseTokenProtectedController
{
    [HttpPost("account/{project}/api-keys/workspace/{workspace}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
    [ApiRequiredPermission("ApiKeys")]
    [ApiRequireFeature(AuthFeatures.ApiKeys)]
    public async Task<IActionResult> ApiCreateWorkspaceApiKey(string project, string workspace, [FromBody] ApiApiKeyRequest request)
    {
        // As on the project route, only admins may create keys.
        MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

        // EntityState is New and TargetAccountId is null because the key account does not exist
        // yet. The constraint list names both the route project and the route workspace for the
        // setter.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.New,
            TargetAccountId = null,
            ProjectName = project,
            AccountType = AuthApiAccountType.ApiKey,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.SetterHasWorkspace, workspace)
            }
        };

        // The route workspace is passed as a one-element collection, so the new key is created
        // with exactly that workspace.
        return (await _accountService.CreateApiKeyAsync(project, [workspace], request, constraints)).AsActionResult();
    }

    [HttpPost("account/{project}/{accountType}/{accountId}/workspace/{workspace}/attach")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Accounts", "Workspaces")]
    [ApiRequireFeature(AuthFeatures.Accounts)]
    public async Task<IActionResult> ApiAttachWorkspace(string project, string accountId, string workspace)
    {
        // Attaching an existing account to a workspace needs the same Admin access check as key
        // creation.
        MetaData.RequireAccountAccess(AuthApiAccountType.Admin);
        // Links the account identified by accountId to the workspace inside the given project.
        return (await _accountService.AddWorkspaceLinkAsync(accountId, project, workspace)).AsActionResult();
    }

    [HttpPost("account/{project}/{accountType}/workspace/{workspace}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
    [ApiRequiredPermission("Accounts")]
    [ApiRequireFeature(AuthFeatures.Accounts)]
    public async Task<IActionResult> ApiCreateWorkspaceAccount(string project, string accountType, string workspace, [FromBody] ApiCreateAccountRequest request)
    {
        // Resolves the requested type against the types the caller's own account type may create
        // in this project. The match is case-insensitive on ToString, so "user" picks a type whose
        // ToString is "User". If accountType fails IsValidStr, the predicate is true for every
        // candidate and the first listed type is taken.
        var type = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType)
            .FirstOrDefault(type => !accountType.IsValidStr() || accountType.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase));

        // A null result means no candidate matched, or the caller may create no types in this
        // project.
        if (type == null)
        {
            throw new ApiBadRequestException("Invalid account type");
        }

        // These are the same constraints as the project-level create, except that the setter must
        // also have the route workspace.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.New,
            TargetAccountId = null,
            ProjectName = project,
            AccountType = type,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.SetterHasWorkspace, workspace)
            }
        };

        // FromAccount wraps the request together with the one workspace, so the new account is
        // linked to it at creation.
        return (await _accountService.CreateAccountAsync(project, type, ApiCreateAccountWithLinkRequest.FromAccount(request, [workspace]), constraints)).AsActionResult();
    }

    [HttpPost("account/{project}/{accountType}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
    [ApiRequiredPermission("Accounts")]
    [ApiRequireFeature(AuthFeatures.Accounts)]
    public async Task<IActionResult> ApiCreateAccount(string project, string accountType, [FromBody] ApiCreateAccountRequest request)
    {
        // Type resolution is the same as on the workspace route, including the fallback to the
        // first allowed type when accountType is not valid.
        var type = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType)
            .FirstOrDefault(type => !accountType.IsValidStr() || accountType.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase));

        if (type == null)
        {
            throw new ApiBadRequestException("Invalid account type");
        }

        // Only the project constraint is set, because no workspace is involved here.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.New,
            TargetAccountId = null,
            ProjectName = project,
            AccountType = type,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project)
            }
        };

        // An empty link collection creates the account with no workspace attached.
        return (await _accountService.CreateAccountAsync(project, type, ApiCreateAccountWithLinkRequest.FromAccount(request, []), constraints)).AsActionResult();
    }

    [HttpPost("account/{project}/temp-credentials/{credentialId}/revoke")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequireFeature(AuthFeatures.TemporaryCredentials)]
    public async Task<IActionResult> ApiRevokeTemporaryCredential(string project, string credentialId)
    {
        // Revocation is keyed by the caller's own account id plus the credential id. This action
        // carries only the feature gate and no ApiRequiredPermission.
        return (await _accountService.RevokeTemporaryCredentialAsync(MetaData.AccountId, credentialId)).AsActionResult();
    }

    [HttpGet("workspace/{project}/list")]
    [ProducesResponseType(200, Type = typeof(IApiListResponse<ApiWorkspaceResponse>))]
    [ApiRequiredPermission("Projects", "ListWorkspaces")]
    [ApiRequireFeature(AuthFeatures.Workspaces)]
    public async Task<IActionResult> ApiListWorkspaces(string project)
    {
        // Returns every workspace the service lists for the project, wrapped as a list response.
        return (await _workspaceService.ListAsync(project)).AsActionResult();
    }

    [HttpPost("workspace")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Projects", "Workspaces")]
    [ApiRequireFeature(AuthFeatures.Workspaces)]
    public async Task<IActionResult> ApiCreateWorkspace([FromBody] ApiWorkspaceRequest request)
    {
        // The project and workspace details come entirely from the request body, because the route
        // has no parameters.
        return (await _workspaceService.CreateWorkspaceAsync(request)).AsActionResult();
    }

    [HttpGet("workspace/{project}/{name}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiWorkspaceResponse>))]
    [ApiRequiredPermission("Projects", "Workspaces")]
    [ApiRequireFeature(AuthFeatures.Workspaces)]
    public async Task<IActionResult> ApiGetWorkspace(string project, string name)
    {
        // Looks the workspace up by project and name, while update and delete below address it by
        // id.
        return (await _workspaceService.GetWorkspaceByProjectNameAsync(project, name)).AsActionResult();
    }

    [HttpPatch("workspace/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Projects", "Workspaces")]
    [ApiRequireFeature(AuthFeatures.Workspaces)]
    public async Task<IActionResult> ApiUpdateWorkspace(string id, [FromBody] ApiWorkspaceRequest request)
    {
        // Applies the body to the workspace with this id.
        return (await _workspaceService.UpdateWorkspaceAsync(id, request)).AsActionResult();
    }

    [HttpDelete("workspace/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Projects", "Workspaces")]
    [ApiRequireFeature(AuthFeatures.Workspaces)]
    public async Task<IActionResult> ApiDeleteWorkspace(string id)
    {
        // Removes the workspace with this id, with the outcome reported through the response
        // message.
        return (await _workspaceService.DeleteWorkspaceAsync(id)).AsActionResult();
    }

    [HttpPost("workspace/activationState/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Projects", "Workspaces")]
    [ApiRequireFeature(AuthFeatures.Workspaces)]
    public async Task<IActionResult> ApiSetWorkspaceActivationState(string id, [FromQuery(Name = "isActive")] bool isActive = false)
    {
        // isActive is read from the query string and defaults to false. A POST without
        // ?isActive=true therefore deactivates the workspace.
        return (await _workspaceService.SetWorkspaceActivationStateAsync(id, isActive)).AsActionResult();
    }
}
