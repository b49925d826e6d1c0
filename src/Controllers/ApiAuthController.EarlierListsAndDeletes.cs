/*
 * Serves the account, permission and token endpoints of the auth API. Each action is gated by an
 * Authorize attribute naming the auth resource and one operation. The body checks route input and
 * builds filters or constraint sets. It then hands off to the account or token service and returns
 * the service response through AsActionResult. The caller's identity comes from MetaData, using
 * its account id, account type and project. Every action is independent, so no call order is
 * needed between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Configuration;
using Jalvavik.Api.Auth.Identity.Database;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Factory;
using Jalvavik.Api.Auth.Identity.Handler;
using Jalvavik.Api.Auth.Identity.IdentityCenter;
using Jalvavik.Api.Auth.Identity.Service;

namespace Jalvavik.Api.Auth.Identity.Controllers
{
	public partial class ApiAuthController : Abstract.BaseTokenProtectedController
	{
        #region Accounts

        #region List

        [HttpGet]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountList)]
        public async Task<IActionResult> ListAccountsByProject([FromRoute]string project, [FromQuery]ApiGetAccountsRequest request)
        {
            // Keeps every account type the configurator allows this caller's account type to
            // target in the project when the request names no types. Otherwise it keeps only the
            // types whose name matches a requested one, ignoring case. For example, if two types
            // are allowed and the request names one in lower case, one remains.
            var types = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType).Where(type => !request.AccountTypes.Any() || request.AccountTypes.Contains(type.ToString(), System.StringComparer.OrdinalIgnoreCase)).ToArray();

            // An empty set means either no targetable types are configured or none of the
            // requested names matched. Both cases are rejected as a bad request instead of
            // returning an empty list.
            if (!types.Any())
            {
                throw new ApiBadRequestException("Invalid account type");
            }

            // Passes an empty workspace list. The workspace variant below passes its single route
            // workspace instead.
            var response = await _accountService.ListAsync(project, System.Array.Empty<string>(), types, request.Begin, request.Count, request.Search);

            return response.AsActionResult();
        }

        [HttpGet]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountList)]
        public async Task<IActionResult> ListAccountsByWorkspace([FromRoute] string workspace, [FromRoute] string project, [FromQuery]ApiGetAccountsRequest request)
        {
            // Checks the route workspace against the request metadata before any filtering or
            // querying is done.
            MetaData.ValidateWorkspaceLink(workspace);

            var types = _authConfigurator.GetTargetAccountTypesFor(project, MetaData.AccountType).Where(type => !request.AccountTypes.Any() || request.AccountTypes.Contains(type.ToString(), System.StringComparer.OrdinalIgnoreCase)).ToArray();

            if (!types.Any())
            {
                throw new ApiBadRequestException("Invalid account type");
            }

            // Runs the same type filtering as the project listing, but scopes the query to the one
            // route workspace.
            var response = await _accountService.ListAsync(project, new [] { workspace }, types, request.Begin, request.Count, request.Search);

            return response.AsActionResult();
        }

        [HttpGet]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountList)]
        public async Task<IActionResult> ListApiKeysByWorkspace([FromRoute]string workspace, [FromRoute]string project, [FromQuery]int begin, [FromQuery]int count)
        {
            MetaData.ValidateWorkspaceLink(workspace);

            // Begin and count go to the service unchecked. As non-nullable ints, they bind to 0
            // when missing from the query.
            var response = await _accountService.ListApiKeysWithDetailsAsync(project, new [] { workspace }, begin, count);

            return response.AsActionResult();
        }

        [HttpGet]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountList)]
        public async Task<IActionResult> ListTemporaryCredentials()
        {
            // Uses the caller's own account id rather than a route value, so only the caller's
            // temporary credentials are listed.
            var response = await _accountService.ListTemporaryCredentialsAsync(MetaData.AccountId);

            return response.AsActionResult();
        }

        [HttpPost]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountCreate)]
        public async Task<IActionResult> CreateTemporaryCredential([FromBody]ApiCreateTemporaryCredentialRequest request)
        {
            // The credential is created under the caller's account id from MetaData, not one from
            // the request body.
            var response = await _accountService.CreateTemporaryCredentialAsync(MetaData.AccountId, request);

            return response.AsActionResult();
        }

        #endregion

        #region Permission

        [HttpGet]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountRead)]
        public async Task<IActionResult> ListAccountPermissions([FromRoute]string accountId, [FromRoute]string project)
        {
            // Reading permissions requires both the caller (setter) and the target account to
            // belong to the route project. The target must also be an existing entity.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new [] { (SetterConstrainType.SetterHasProject, project), (SetterConstrainType.TargetHasProject, project) }
            };

            var response = await _accountService.GetAccountPermissionsAsync(accountId, project, constraints);

            return response.AsActionResult();
        }

        #endregion

        #region Delete

        [HttpDelete]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountDelete)]
        public async Task<IActionResult> DeleteAccountByProject([FromRoute]string accountId, [FromRoute]string project)
        {
            // Self-deletion is refused before any constraints are built. It returns a
            // RequestCanNotBeProcessed response instead of throwing.
            if (MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.RequestCanNotBeProcessed, "Account can not delete own").AsActionResult();
            }

            // These are the same project-only constraints used for reading permissions, applied
            // here to the delete.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new [] { (SetterConstrainType.SetterHasProject, project), (SetterConstrainType.TargetHasProject, project) }
            };

            var response = await _accountService.DeleteAccountAsync(accountId, constraints);

            return response.AsActionResult();
        }

        [HttpDelete]
        [Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiAccountDelete)]
        public async Task<IActionResult> DeleteAccountByWorkspace([FromRoute]string accountId, [FromRoute]string workspace, [FromRoute]string project)
        {
            if (MetaData.AccountId == accountId)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.RequestCanNotBeProcessed, "Account can not delete own").AsActionResult();
            }

            // Adds workspace requirements for both the setter and the target alongside the project
            // ones, giving four pairs in total. An account outside the route workspace therefore
            // cannot be deleted through this route.
            var constraints = new AuthOperationConstraints()
            {
                SetterAccountId = MetaData.AccountId,
                EntityState = AuthOperationEntityState.Existing,
                TargetAccountId = accountId,
                Constraints = new [] { (SetterConstrainType.SetterHasProject, project), (SetterConstrainType.SetterHasWorkspace, workspace), (SetterConstrainType.TargetHasProject, project), (SetterConstrainType.TargetHasWorkspace, workspace) }
            };

            var response = await _accountService.DeleteAccountAsync(accountId, constraints);

            return response.AsActionResult();
        }

        #endregion

        #endregion

        #region Token

        [HttpGet]
		[Authorize(Resource = Defaults.ApiAuthResource, Operation = AuthOperation.SecurityApiTokenRefresh)]
		public async Task<IActionResult> ExtendToken()
        {
            // Extends the token that authenticated this request. The project and account type come
            // from MetaData rather than from the route or body.
            var response = await _tokenService.ExtendTokenExpiryAsync(RequestToken, MetaData.Project, MetaData.AccountType);

            return response.AsActionResult();
        }

        #endregion
    }
}
