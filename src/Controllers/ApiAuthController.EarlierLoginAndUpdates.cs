/*
 * Exposes the authentication HTTP POST actions as thin wrappers over _accountService and
 * _projectService, turning each service result into an HTTP reply through AsActionResult. Login,
 * workspace login and token refresh pass the caller's MetaData.Client. Logout revokes tokens by
 * the caller's own MetaData.AccountId rather than by a supplied token. The update, enable,
 * disable, permission and API key actions build an AuthOperationConstraints that names the caller
 * as setter and requires both setter and target to belong to the route's project, and in the
 * InWorkspace variants also to its workspace. The service receives these constraints alongside the
 * change.
 */
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Domain;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;

namespace Jalvavik.Api.Auth.Identity.Controllers;

/// <summary>
/// Authentication Api Controller
/// </summary>
[ProducesResponseType(typeof(IApiResponseMessage), 404)]
[ProducesResponseType(typeof(IApiResponseMessage), 401)]
[ProducesResponseType(typeof(IApiResponseMessage), 403)]
[ProducesResponseType(400)]
public partial class ApiAuthController : BaseTokenProtectedController
{
    /// <summary>
    /// Authorize Account
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponse<ApiAccountResponse>), 200)]
    public async Task<IActionResult> Register([FromBody] ApiRegisterRequest request)
        => (await _accountService.CreateAccountAsync(request)).AsActionResult();

    /// <summary>
    /// Authorize Account
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponse<ApiAccountResponse>), 200)]
    public async Task<IActionResult> Login([FromBody] ApiLoginRequest request)
        => (await _accountService.LoginAccountAsync(request, MetaData.Client)).AsActionResult();

    /// <summary>
    /// Authorize Workspace
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponse<ApiAccountResponse>), 200)]
    public async Task<IActionResult> LoginWorkspace([FromBody] ApiLoginWorkspaceRequest request)
        => (await _accountService.LoginAccountAsync(request, MetaData.Client)).AsActionResult();

    /// <summary>
    /// Logout
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> Logout()
        => (await _accountService.RevokeAccountTokenAsync(MetaData.AccountId, true)).AsActionResult();

    /// <summary>
    /// Revoke Token
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> RevokeRefreshToken(ApiRevokeTokenRequest request)
        => (await _accountService.RevokeAccountTokenAsync(request.Token)).AsActionResult();

    /// <summary>
    /// Refresh Token
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponse<ApiAccountResponse>), 200)]
    public async Task<IActionResult> RefreshToken([FromBody] ApiRefreshTokenRequest request)
        => (await _accountService.RefreshAccountTokenAsync(request.Token, MetaData.Client)).AsActionResult();

    /// <summary>
    /// Update Account
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponse<ApiAccountResponse>), 200)]
    public async Task<IActionResult> UpdateAccount(string accountId, string project, [FromBody] ApiAccountRequest request)
    {
        // The caller is the setter and the route's accountId is the target, and both must have the
        // given project; EntityState Existing describes the target as an account that already
        // exists rather than one being created.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = accountId,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project)
            }
        };

        // The constraints are only built here and passed along; the checks against them are made
        // by UpdateAccountAsync, and its result is returned unchanged.
        return (await _accountService.UpdateAccountAsync(accountId, request, constraints)).AsActionResult();
    }

    /// <summary>
    /// Update Account
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponse<ApiAccountResponse>), 200)]
    public async Task<IActionResult> UpdateAccountInWorkspace(string accountId, string project, string workspace, [FromBody] ApiAccountRequest request)
    {
        // This is the same as UpdateAccount, plus a workspace requirement on both sides, so a
        // caller sharing the project but not the workspace does not satisfy these constraints.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = accountId,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.SetterHasWorkspace, workspace),
                (SetterConstrainType.TargetHasProject, project),
                (SetterConstrainType.TargetHasWorkspace, workspace)
            }
        };

        // Both update actions call the same service method and differ only in the constraint list
        // they pass.
        return (await _accountService.UpdateAccountAsync(accountId, request, constraints)).AsActionResult();
    }

    /// <summary>
    /// Enable Account
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> EnableAccount(string accountId, string project)
    {
        // Enabling uses the project-only constraint set, the same as UpdateAccount.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = accountId,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project)
            }
        };

        // This method takes no request body; only the target id and the constraints reach the
        // service.
        return (await _accountService.EnableAccountAsync(accountId, constraints)).AsActionResult();
    }

    /// <summary>
    /// Disable Account
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> DisableAccount(string accountId, string project)
    {
        // This is the same constraint set as EnableAccount.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = accountId,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project)
            }
        };

        // The result is returned as a plain message response, as declared for status 200.
        return (await _accountService.DisableAccountAsync(accountId, constraints)).AsActionResult();
    }

    /// <summary>
    /// Set Permissions
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> SetPermissions(string accountId, string project, [FromBody] ApiPermissionRequest request)
    {
        // The check on changing one's own permissions runs before any constraints are built or the
        // service is called. For example, a caller with AccountId "a1" posting for accountId "a1"
        // gets an InvalidArguement response at once.
        if (MetaData.AccountId == accountId)
            return ApiResponseFactory.Create(Core.Enums.ResponseErrorCode.InvalidArguement, "Account can not change own permissions").AsActionResult();

        // The constraints are built only once the caller and target are known to differ.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = accountId,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project)
            }
        };

        // Only request.Permissions is forwarded, and the rest of the request body is not used.
        return (await _accountService.SetPermissionsAsync(accountId, request.Permissions, constraints)).AsActionResult();
    }

    /// <summary>
    /// Set Permissions
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> SetPermissionsInWorkspace(string accountId, string project, string workspace, [FromBody] ApiPermissionRequest request)
    {
        // This is the same self-change check as SetPermissions, applied before the workspace
        // constraints are built.
        if (MetaData.AccountId == accountId)
            return ApiResponseFactory.Create(Core.Enums.ResponseErrorCode.InvalidArguement, "Account can not change own permissions").AsActionResult();

        // Both setter and target must hold the project and the workspace.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = accountId,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.SetterHasWorkspace, workspace),
                (SetterConstrainType.TargetHasProject, project),
                (SetterConstrainType.TargetHasWorkspace, workspace)
            }
        };

        // This calls the same service method as SetPermissions, with the wider constraint list.
        return (await _accountService.SetPermissionsAsync(accountId, request.Permissions, constraints)).AsActionResult();
    }

    /// <summary>
    /// Update Api Key
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> UpdateApiKey(string project, [FromBody] ApiUpdateApiKeyRequest request)
    {
        // The Admin account requirement is checked first, before the key is looked up.
        MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

        // The request names only the key, so the key is resolved to learn which account owns it;
        // that owner becomes the target of the constraints.
        var key = await _accountService.GetApiKeyDetailsAsync(request.ApiKey);

        // A failed lookup is returned as is, so its error code reaches the client and no update is
        // attempted.
        if (!key.IsApiSuccess)
            return key.AsActionResult();

        // The key's owning account is the target, and the null-forgiving operator relies on a
        // successful lookup always carrying an AccountId.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = key.Response.AccountId!,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project)
            }
        };

        // The project goes to the service both as an argument and inside the constraints.
        return (await _accountService.UpdateApiKeyAsync(project, request, constraints)).AsActionResult();
    }

    /// <summary>
    /// Update Api Key
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> UpdateApiKeyInWorkspace(string project, string workspace, [FromBody] ApiUpdateApiKeyRequest request)
    {
        // The key is looked up first to find its owning account, as in UpdateApiKey.
        var key = await _accountService.GetApiKeyDetailsAsync(request.ApiKey);

        // When the lookup does not succeed, its response is returned and the service update is
        // skipped.
        if (!key.IsApiSuccess)
            return key.AsActionResult();

        // The key owner must share both the project and the workspace with the caller.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            TargetAccountId = key.Response.AccountId!,
            EntityState = AuthOperationEntityState.Existing,
            Constraints = new[]
            {
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project),
                (SetterConstrainType.SetterHasWorkspace, workspace),
                (SetterConstrainType.TargetHasWorkspace, workspace)
            }
        };

        // Only the constraint list differs from UpdateApiKey; the service call is the same.
        return (await _accountService.UpdateApiKeyAsync(project, request, constraints)).AsActionResult();
    }

    /// <summary>
    /// Update Project
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public async Task<IActionResult> UpdateProject([FromBody] ApiProjectRequest request)
        => (await _projectService.UpdateProjectAsync(MetaData.ProjectId, request)).AsActionResult();
}
