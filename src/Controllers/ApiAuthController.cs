/*
 * Exposes HTTP endpoints under an account route prefix for managing accounts inside a project:
 * listing, creating, updating, deleting, setting credentials, type, activation state and
 * permissions, plus a few calls the caller makes on its own account. Each action follows the same
 * path. It reads the caller's identity and account type from MetaData, resolves which account
 * types that caller may target through _authConfigurator, and builds an AuthOperationConstraints
 * value tying the caller and target to the route project. It then hands everything to
 * _accountService and turns the service result into an HTTP result with AsActionResult. Actions
 * that change another account refuse to act on the caller's own account before any service call is
 * made.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Extensions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Utils;

namespace Jalvavik.Api.Auth.Identity.Controllers
{
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public partial class ApiAuthController : BaseTokenProtectedController
    {
        #region Private fields

        private readonly IApiProjectService _projectService;
        private readonly IApiWorkspaceService _workspaceService;
        private readonly IApiAccountService _accountService;
        private readonly IApiStatsService _statsService;
        private readonly IApiAuthService _authService;
        private readonly IApiTokenService _tokenService;

        /// <summary>
        /// Maps a project and the caller's account type to the account types the caller may list,
        /// create or assign. Every action that checks an account type reads from it.
        /// </summary>
        private readonly IApiAuthConfigurator _authConfigurator;

        private readonly IApiProjectPurgeService _projectPurgeService;

        #endregion

        #region API Account

        [HttpPost("account/{project}/list")]
        [ProducesResponseType(typeof(IApiPagedListResponse<ApiAccountWithLinksResponse>), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiListAccounts(string project, [FromBody] ApiGetAccountsRequest request)
        {
            // Keeps the caller's allowed target types, narrowed by the request when it names any
            // types. An empty request.AccountTypes keeps all of them. Matching uses each type's
            // ToString() and ignores case. For example, allowed types X and Y with a request of
            // ["y"] leave only Y, while a request of ["z"] leaves nothing.
            var targetAccountTypes = _authConfigurator
                .GetTargetAccountTypesFor(project, MetaData.AccountType)
                .Where(type => !request.AccountTypes.Any() || request.AccountTypes.Contains(type.ToString(), StringComparer.OrdinalIgnoreCase))
                .ToArray();
            // The result is empty either when the caller has no target types in this project or
            // when every requested type lies outside them. Both cases are rejected rather than
            // returning an empty page.
            if (!targetAccountTypes.Any())
            {
                throw new ApiBadRequestException("Invalid account type");
            }

            // An empty workspace array is passed here, whereas the workspace-scoped listing passes
            // its single route workspace. Paging and search come straight from the request body.
            return (await _accountService.ListAsync(project, Array.Empty<string>(), targetAccountTypes, request.Begin, request.Count, request.Search)).AsActionResult();
        }

        [HttpPost("account/{project}/create")]
        [ProducesResponseType(typeof(IApiResponse<ApiCompleteAccountResponse>), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiCreateAccount(string project, [FromBody] ApiCreateAccountRequest request, [FromQuery(Name = "accountType")] string? accountType = null)
        {
            // If the accountType query value fails IsValidStr, such as when it is missing, the
            // predicate is true for every element. The first allowed target type is then used as
            // the default. Otherwise the first type whose name matches, ignoring case, is chosen.
            var targetAccountType = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType)
                .FirstOrDefault(type => !accountType.IsValidStr() || accountType.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase));
            // Null here means the caller has no target types at all, or the named type is not
            // among them.
            if (targetAccountType is null)
            {
                throw new ApiBadRequestException("Invalid account type");
            }

            // The account does not exist yet, so TargetAccountId is null and EntityState is New.
            // The project and chosen type travel in the constraints instead of a target id. Only
            // the setter is tied to the project, because there is no target account to check.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.New,
                ProjectName = project,
                AccountType = targetAccountType,
                TargetAccountId = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                ]
            };
            // The create request is wrapped by ApiCreateAccountWithLinkRequest.FromAccount before
            // it is passed to the service together with the resolved type and the constraints.
            return (await _accountService.CreateAccountAsync(project, targetAccountType, ApiCreateAccountWithLinkRequest.FromAccount(request), constraints)).AsActionResult();
        }

        [HttpPost("account/{project}/credentials/{accountId}")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiSetAccountCredentials(string project, string accountId, [FromBody] ApiSetAccountCredentialsRequest request)
        {
            // For an existing account the constraints carry the target id and leave ProjectName
            // and AccountType null. The route project is paired with both a setter-side and a
            // target-side constraint kind. The same shape is repeated in every action below that
            // acts on another account.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // Only the password from the request body is passed on. The constraints go with it, so
            // the service receives both the caller and the target.
            return (await _accountService.SetAccountCredentialsAsync(accountId, request.Password, constraints)).AsActionResult();
        }

        [HttpPost("account/{project}/update/{accountId}")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiUpdateAccount(string project, string accountId, [FromBody] ApiAccountRequest request)
        {
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // The whole request body is forwarded unchanged, along with the existing-account
            // constraints.
            return (await _accountService.UpdateAccountAsync(accountId, request, constraints)).AsActionResult();
        }

        [HttpPost("account/{project}/accountType/{accountId}")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiSetAccountType(string project, string accountId, [FromQuery(Name = "accountType")] string? accountType = null)
        {
            // Ordinal comparison of the caller id with the route id. Self-targeting returns an
            // AccessDenied response through the factory rather than throwing, so no type lookup or
            // service call happens.
            if (MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.AccessDenied, "Account can not change own account type").AsActionResult();
            }

            // Unlike creation, this predicate requires a valid accountType. A missing or empty
            // query value matches nothing, so it ends in a bad request instead of falling back to
            // a default type.
            var targetType = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType).FirstOrDefault(type => accountType.IsValidStr() && accountType.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase));
            if (targetType is null)
            {
                throw new ApiBadRequestException("Invalid account type");
            }

            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // The resolved type object is passed, not the raw query string, so the service only
            // sees a type drawn from the caller's allowed targets.
            return (await _accountService.SetAccountTypeAsync(accountId, targetType, constraints)).AsActionResult();
        }

        [HttpDelete("account/{project}/delete/{accountId}")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiDeleteAccount(string project, string accountId)
        {
            // Guards against the caller deleting the account it is authenticated as, using the
            // same ordinal id comparison and AccessDenied response as the other self-checks.
            if (MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.AccessDenied, "Account can not delete own").AsActionResult();
            }

            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // Deletion is passed to the service with the existing-account constraints.
            return (await _accountService.DeleteAccountAsync(accountId, constraints)).AsActionResult();
        }

        [HttpPost("account/{project}/activationState/{accountId}")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission("AccountState")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiSetAccountActivationState(string project, string accountId, [FromQuery(Name = "isActive")] bool isActive = false)
        {
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // The activation flag and the constraints are passed together to the service.
            return (await _accountService.SetAccountActivationStateAsync(accountId, isActive, constraints)).AsActionResult();
        }

        [HttpGet("account/{project}/permission/{accountId}")]
        [ProducesResponseType(typeof(IApiResponse<ApiPermissionResponse>), StatusCodes.Status200OK)]
        [ApiRequiredPermission("ChangeAccountPermissions", "Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiGetPermissionsForAccount(string project, string accountId)
        {
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // Unlike the other calls, the project is passed to the service separately as well as
            // inside the constraints.
            return (await _accountService.GetAccountPermissionsAsync(accountId, project, constraints)).AsActionResult();
        }

        [HttpPost("account/{project}/permission/{accountId}")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission("ChangeAccountPermissions", "Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiSetPermissionsForAccount(string project, string accountId, [FromBody] ApiPermissionRequest request)
        {
            // Reading one's own permissions is allowed above, but changing them is refused here
            // before any service call.
            if (MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.AccessDenied, "Account can not change own permissions").AsActionResult();
            }

            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                ProjectName = null,
                AccountType = null,
                Constraints =
                [
                    (SetterConstrainType.SetterHasProject, project),
                    (SetterConstrainType.TargetHasProject, project),
                ]
            };

            // Only the Permissions collection from the body is forwarded.
            return (await _accountService.SetPermissionsAsync(accountId, request.Permissions, constraints)).AsActionResult();
        }

        #endregion

        #region API Account - OWN ACCOUNT

        [HttpPost("account/{project}/own/credentials")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public async Task<IActionResult> ApiSetOwnAccountCredentials(string project, [FromBody] ApiSetAccountCredentialsRequest request)
        {
            // Acts on the caller's own id and passes null constraints, and the route project is
            // not used in the call. No permission attribute is present on this action.
            return (await _accountService.SetAccountCredentialsAsync(MetaData.AccountId, request.Password, null)).AsActionResult();
        }

        [HttpPost("account/{project}/own/targets")]
        [ProducesResponseType(typeof(IApiResponse<ApiTargetAccountTypesResponse>), StatusCodes.Status200OK)]
        [ApiRequireFeature(AuthFeatures.Accounts)]
        public IActionResult ApiGetOwnTargetAccountTypes(string project)
        {
            // Returns the full allowed list without filtering. It is the same list the other
            // actions narrow or search when resolving a type.
            AuthApiAccountType[] targetAccountTypes = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType);

            return ApiResponseFactory.Create<ApiTargetAccountTypesResponse>(ResponseErrorCode.Success,
                new ApiTargetAccountTypesResponse()
                {
                    TargetAccountTypes = targetAccountTypes
                }).AsActionResult();
        }

        #endregion

        #region API Account - WORKSPACE OTHER THAN TOKEN

        /// <summary>
        /// Both the Accounts and Workspaces features are named for this route, compared with
        /// Accounts alone on the other account routes.
        /// </summary>
        [HttpPost("account/{project}/workspace/{workspace}/list")]
        [ProducesResponseType(typeof(IApiPagedListResponse<ApiAccountWithLinksResponse>), StatusCodes.Status200OK)]
        [ApiRequiredPermission("Accounts")]
        [ApiRequireFeature(AuthFeatures.Accounts, AuthFeatures.Workspaces)]
        public async Task<IActionResult> ApiListAccountsByWorkspace(string project, string workspace, [FromBody] ApiGetAccountsRequest request)
        {
            // Runs against the route workspace before any account-type resolution. Whatever it
            // does with an unacceptable workspace therefore happens ahead of the type check and
            // the service call.
            MetaData.ValidateWorkspaceLink(workspace);
            // Applies the same filtering rule as the project-wide listing: an empty request list
            // keeps every allowed type, and names are matched ignoring case.
            var targetAccountTypes = _authConfigurator
                .GetTargetAccountTypesFor(project, MetaData.AccountType)
                .Where(type => !request.AccountTypes.Any() || request.AccountTypes.Contains(type.ToString(), StringComparer.OrdinalIgnoreCase))
                .ToArray();
            if (!targetAccountTypes.Any())
            {
                throw new ApiBadRequestException("Invalid account type");
            }

            // Passing a one-element workspace array restricts the listing to that workspace. The
            // project-wide listing passes an empty array instead.
            return (await _accountService.ListAsync(project, new[] { workspace }, targetAccountTypes, request.Begin, request.Count, request.Search)).AsActionResult();
        }

        #endregion
    }
}
