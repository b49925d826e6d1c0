/*
 * Exposes project-scoped account and API key management over HTTP, mostly limited to one
 * workspace. Most handlers build an AuthOperationConstraints object that names the caller as
 * setter, the target account if there is one, and project or workspace pairs the service is asked
 * to check. They then pass it to _accountService and turn the returned result into the HTTP
 * response with AsActionResult. Create routes use the New state with no target and only setter
 * pairs, while routes on existing accounts add matching target pairs. Some routes run their own
 * checks first, such as self-change guards, Admin access or link validation, and the workspace
 * link routes use those checks instead of a constraints object.
 */
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Extensions;
using Jalvavik.Localization;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;

namespace Jalvavik.Api.Auth.Identity.Controllers
{

    public partial class ApiAuthController : BaseTokenProtectedController
    {
        /// <summary>
        /// Creates an account linked to the route workspace, with its type taken from the optional
        /// accountType query value.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/create")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "Accounts" })]
        [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
        public async Task<IActionResult> ApiCreateAccountByWorkspace(
            string project,
            string workspace,
            ApiCreateAccountRequest request,
            [FromQuery(Name = "accountType")] string? accountType = null
            )
        {
            // Only types allowed for the caller's own account type are candidates. If accountType
            // is missing or fails IsValidStr, the first candidate is taken. Otherwise the match
            // ignores case, so "admin" picks a type whose ToString is "Admin".
            var targetAccountType = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType)
                .FirstOrDefault(type => !accountType.IsValidStr() || accountType!.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase));

            // Reached when the caller may create no types, or when the requested name matches none
            // of them. This throws instead of returning an error response.
            if (targetAccountType == null)
            {
                throw new Core.Exceptions.ApiBadRequestException("Invalid account type");
            }

            // TargetAccountId stays null because the account does not exist yet. ProjectName and
            // AccountType describe the new account, and only setter pairs are given, since there
            // is no target to check.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.New,
                TargetAccountId = null,
                ProjectName = project,
                AccountType = targetAccountType,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace)
                }
            };

            // FromAccount wraps the request with a one-element workspace array, so the new account
            // is linked to the route workspace.
            return (await _accountService.CreateAccountAsync(project, targetAccountType, ApiCreateAccountWithLinkRequest.FromAccount(request, new[] { workspace }), constraints)).AsActionResult();
        }


        /// <summary>
        /// Sets a password on an existing account. The route attribute lists two permissions,
        /// Accounts and ChangeAccountCredentials.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/credentials/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "Accounts", "ChangeAccountCredentials" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiSetAccountCredentialsByWorkspace(
            string project,
            string workspace,
            string accountId,
            ApiSetAccountCredentialsRequest request
            )
        {
            // All four pairs are given, so the service is asked to check that both the caller and
            // the target belong to the route's project and workspace.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace),
                    (SetterConstrainType.TargetHasProject, project),
                    (SetterConstrainType.TargetHasWorkspace, workspace)
                }
            };

            // Only the password from the request is passed on. The constraints object carries the
            // target id as well.
            return (await _accountService.SetAccountCredentialsAsync(accountId, request.Password, constraints)).AsActionResult();
        }


        /// <summary>
        /// Updates an existing account's data under the same four project and workspace pairs as
        /// the credentials route.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/update/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "Accounts" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiUpdateAccountByWorkspace(
            string project,
            string workspace,
            string accountId,
            ApiAccountRequest request
            )
        {
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace),
                    (SetterConstrainType.TargetHasProject, project),
                    (SetterConstrainType.TargetHasWorkspace, workspace)
                }
            };

            // The whole request object is passed on, and the account to change is identified by
            // accountId from the route.
            return (await _accountService.UpdateAccountAsync(accountId, request, constraints)).AsActionResult();
        }


        /// <summary>
        /// Deletes an account within the route's project and workspace.
        /// </summary>
        [HttpDelete("account/{project}/workspace/{workspace}/delete/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "Accounts" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiDeleteAccountByWorkspace(
            string project,
            string workspace,
            string accountId
            )
        {
            // An account may not delete itself. The check runs before any constraints are built,
            // and it returns an InvalidModelState response rather than throwing.
            if(MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(Core.Enums.ResponseErrorCode.InvalidModelState, "Account can not delete own").AsActionResult();
            }

            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace),
                    (SetterConstrainType.TargetHasProject, project),
                    (SetterConstrainType.TargetHasWorkspace, workspace)
                }
            };

            return (await _accountService.DeleteAccountAsync(accountId, constraints)).AsActionResult();
        }


        /// <summary>
        /// Turns an account on or off. The attribute requires the AccountState permission, not
        /// Accounts.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/activationState/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "AccountState" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiSetAccountActivationStateByWorkspace(
            string project,
            string workspace,
            string accountId,
            [FromQuery(Name = "isActive")] bool isActive = false
            )
        {
            // Unlike the delete and permission routes, there is no self-check here. The only
            // limits are these four pairs.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace),
                    (SetterConstrainType.TargetHasProject, project),
                    (SetterConstrainType.TargetHasWorkspace, workspace)
                }
            };

            // isActive defaults to false, so a call without the query value deactivates the
            // account.
            return (await _accountService.SetAccountActivationStateAsync(accountId, isActive, constraints)).AsActionResult();
        }


        /// <summary>
        /// Replaces an account's permissions with the ones in the request.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/permission/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "ChangeAccountPermissions", "Accounts" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiSetPermissionsForAccountByWorkspace(
            string project,
            string workspace,
            string accountId,
            ApiPermissionRequest request
            )
        {
            // An account may not change its own permissions. The comparison is plain string
            // equality against the caller's id.
            if(MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(Core.Enums.ResponseErrorCode.InvalidModelState, "Account can not change own permissions").AsActionResult();
            }

            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace),
                    (SetterConstrainType.TargetHasProject, project),
                    (SetterConstrainType.TargetHasWorkspace, workspace)
                }
            };

            // Only request.Permissions is forwarded to the service.
            return (await _accountService.SetPermissionsAsync(accountId, request.Permissions, constraints)).AsActionResult();
        }


        /// <summary>
        /// Links an existing account to the route workspace.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/link/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "Accounts", "Workspaces" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiAddWorkspaceLink(
            string project,
            string workspace,
            string accountId
            )
        {
            // No constraints object is built here. Besides the attributes, the only check is this
            // Admin access requirement, and the service gets the raw ids.
            MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

            return (await _accountService.AddWorkspaceLinkAsync(accountId, project, workspace)).AsActionResult();
        }
        
        /// <summary>
        /// Removes the link that ApiAddWorkspaceLink adds, guarded the same way.
        /// </summary>
        [HttpDelete("account/{project}/workspace/{workspace}/link/{accountId}")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "Accounts", "Workspaces" })]
        [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
        public async Task<IActionResult> ApiRemoveWorkspaceLink(
            string project,
            string workspace,
            string accountId
            )
        {
            MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

            return (await _accountService.RemoveWorkspaceLinkAsync(accountId, project, workspace)).AsActionResult();
        }

        /// <summary>
        /// Lists API keys linked to the route workspace, a page at a time. begin and count are each
        /// limited to 0..999, and count defaults to 10.
        /// </summary>
        [HttpGet("apiKey/{project}/workspace/{workspace}/list")]
        [ApiRequireFeature(AuthFeatures.ApiKeys, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "ApiKeys" })]
        [ProducesResponseType(200, Type = typeof(IApiPagedListResponse<ApiAccountResponse>))]
        public async Task<IActionResult> ApiListApiKeyByWorkspace(string project, string workspace, [Range(0,999)] int begin, [Range(0, 999)] int count = 10)
        {
            // The caller must be linked to the workspace. There is no separate project check here,
            // so the project goes to the service unchecked.
            MetaData.ValidateWorkspaceLink(workspace);
            
            // The collection expression builds a one-element workspace list, so only keys in that
            // workspace are asked for.
            return (await _accountService.ListApiKeysWithDetailsAsync(project, [workspace], begin, count)).AsActionResult();
        }

        /// <summary>
        /// Creates an API key in the project and links it to the route workspace.
        /// </summary>
        [HttpPost("apiKey/{project}/workspace/{workspace}/create")]
        [ApiRequireFeature(AuthFeatures.ApiKeys, AuthFeatures.Workspaces)]
        [ApiRequiredPermission(new[] { "ApiKeys" })]
        [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
        public async Task<IActionResult> ApiCreateApiKeyByWorkspace(string project, string workspace, ApiApiKeyRequest request)
        {
            // The Admin requirement runs before the constraints are built. The constraints then
            // check the caller's project and workspace.
            MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

            // AccountType is fixed to ApiKey, unlike account creation, where the type comes from
            // the query.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.New,
                TargetAccountId = null,
                ProjectName = project,
                AccountType = AuthApiAccountType.ApiKey,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace)
                }
            };

            // A one-element workspace list is passed, so the key is linked to the route workspace
            // only.
            return (await _accountService.CreateApiKeyAsync(project, [workspace], request, constraints)).AsActionResult();
        }


        /// <summary>
        /// Updates an API key identified in the request body, not in the route.
        /// </summary>
        [HttpPost("apiKey/{project}/workspace/{workspace}/update")]
        [ApiRequireFeature(AuthFeatures.ApiKeys)]
        [ApiRequiredPermission(new[] { "ApiKeys" })]
        [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
        public async Task<IActionResult> ApiUpdateApiKeyByWorkspace(string project, string workspace, ApiUpdateApiKeyRequest request)
        {
            // Get account of given api key
            var accountInfo = await _accountService.GetApiKeyDetailsAsync(request.ApiKey);
            // If the key cannot be looked up, the lookup result itself is the response, and no
            // constraints are built.
            if (!accountInfo.IsApiSuccess)
            {
                return accountInfo.AsActionResult();
            }

            // The target id comes from the account found for the key. This lets the four pairs
            // check that the key's account is in the route's project and workspace.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountInfo.Response.AccountId,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                    (SetterConstrainType.SetterHasWorkspace, workspace),
                    (SetterConstrainType.TargetHasWorkspace, workspace)
                }
            };
            // The service receives the project and the full request. The key is identified by
            // request.ApiKey.
            return (await _accountService.UpdateApiKeyAsync(project, request, constraints)).AsActionResult();
        }


        [HttpGet("apiKey/{project}/info/{apiKey}")]
        [ApiRequireFeature(AuthFeatures.ApiKeys)]
        [ApiRequiredPermission(new[] { "ApiKeys" })]
        [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
        public async Task<IActionResult> ApiGetApiKeyDetails(string project, string apiKey)
        {
            // As on the update routes, the caller (unless root) and the key must both belong to
            // the project in the route; a key of another project is not found there.
            if (MetaData.AccountType != AuthApiAccountType.Root)
            {
                // Root callers skip this project link check. All other callers must be linked to
                // the project.
                MetaData.ValidateProjectLink(project);
            }

            var accountInfo = await _accountService.GetApiKeyDetailsAsync(apiKey);
            // A key that exists but belongs to another project is answered like a missing one.
            // Response is dereferenced only on success.
            if (accountInfo.IsApiSuccess && accountInfo.Response!.Project != project)
            {
                // The NotFound message is the translated ApiKeyNotFound text, so the reply does
                // not say the key exists elsewhere.
                return ApiResponseFactory.Create<ApiCompleteAccountResponse>(Core.Enums.ResponseErrorCode.NotFound, "ApiAccountService.ApiKeyNotFound".Translate()).AsActionResult();
            }
            return accountInfo.AsActionResult();
        }


        /// <summary>
        /// Creates an API key at project level, not tied to any workspace.
        /// </summary>
        [HttpPost("apiKey/{project}/create")]
        [ApiRequireFeature(AuthFeatures.ApiKeys)]
        [ApiRequiredPermission(new[] { "ApiKeys" })]
        [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
        public async Task<IActionResult> ApiCreateApiKey(string project, ApiApiKeyRequest request)
        {
            MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

            // Only SetterHasProject is checked, because there is no workspace in this route.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.New,
                TargetAccountId = null,
                ProjectName = project,
                AccountType = AuthApiAccountType.ApiKey,
                Constraints = new[] {
                    (SetterConstrainType.SetterHasProject, project)
                }
            };

            // An empty workspace list is passed, so the new key is linked to no workspace.
            return (await _accountService.CreateApiKeyAsync(project, [], request, constraints)).AsActionResult();
        }
    }
}
