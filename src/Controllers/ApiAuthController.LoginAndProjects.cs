/*
 * Serves HTTP endpoints of the auth API that update API keys, issue guest accounts, handle
 * pseudo-login tokens, manage projects and their purges, report counts and handle temporary
 * credentials. Most actions pass route, header or body values to one injected service and turn the
 * service result into the HTTP reply with AsActionResult, so the services decide success and error
 * codes. Some actions take identity from MetaData or RequestToken instead of the route. The
 * constructor fills the service fields the actions share. GetExcludedEndpoints maps switched-off
 * features to "Controller.Action" names, and these strings have to match the action method names
 * below.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Extensions;
using Jalvavik.Localization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Jalvavik.Api.Auth.Identity.Controllers;

public partial class ApiAuthController : BaseTokenProtectedController
{
    // API_KEYS FUNCTIONS

    [HttpPost("apiKey/{project}/update")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiCompleteAccountResponse>))]
    [ApiRequiredPermission("ApiKeys")]
    [ApiRequireFeature(AuthFeatures.ApiKeys)]
    public async Task<IActionResult> ApiUpdateApiKey(string project, ApiUpdateApiKeyRequest request)
    {
        // The Admin account-type check comes first, ahead of both service calls, so the key lookup
        // and the update are reached only by callers that pass it.
        MetaData.RequireAccountAccess(AuthApiAccountType.Admin);

        // Look up the target account by API key
        var targetAccountResponse = await _accountService.GetApiKeyDetailsAsync(request.ApiKey);
        // A failed key lookup is returned as it is. The update needs the looked-up AccountId as
        // its target, so it cannot go on without a successful lookup.
        if (!targetAccountResponse.IsApiSuccess)
            return targetAccountResponse.AsActionResult();

        // The caller is the setter and the key's owner is an existing target. Both tuples bind
        // them to the route project, so the same project value reaches the service twice: once as
        // an argument and once inside the constraints. ProjectName and AccountType are left null
        // here.
        var constraints = new AuthOperationConstraints
        {
            SetterAccountId = MetaData.AccountId,
            EntityState = AuthOperationEntityState.Existing,
            TargetAccountId = targetAccountResponse.Response.AccountId,
            ProjectName = null,
            AccountType = null,
            Constraints =
            [
                (SetterConstrainType.SetterHasProject, project),
                (SetterConstrainType.TargetHasProject, project),
            ]
        };

        // The update's result is returned directly, whether it succeeded or failed.
        return (await _accountService.UpdateApiKeyAsync(project, request, constraints)).AsActionResult();
    }

    // ACCOUNT FUNCTIONS

    [HttpGet("account/{project}/guest")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAuthResponse>))]
    [AllowAnonymous]
    [ApiRequireFeature(AuthFeatures.GuestAccount)]
    public async Task<IActionResult> ApiGetGuestAccount(string project, [FromHeader(Name = "x-api-token")] string token = null)
    {
        // The route has no workspace, so null is passed in its place. The x-api-token header is
        // optional and is null when the header is absent.
        return (await _authService.GenerateGuestAccountIfNotExistAsync(project, null, token))
            .AsActionResult();
    }

    /// <summary>
    /// Matches ApiGetGuestAccount but uses POST and takes the workspace from the route. Both
    /// actions call the same service method, so they differ only in the workspace argument.
    /// </summary>
    [HttpPost("account/{project}/workspace/{workspace}/guest")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAuthResponse>))]
    [AllowAnonymous]
    [ApiRequireFeature(AuthFeatures.GuestAccount)]
    public async Task<IActionResult> ApiGetGuestAccountByWorkspace(string project, string workspace,
        [FromHeader(Name = "x-api-token")] string token = null)
    {
        return (await _authService.GenerateGuestAccountIfNotExistAsync(project, workspace, token))
            .AsActionResult();
    }

    /// <summary>
    /// Login is anonymous, and ApiPseudoLoginRequest carries the credentials. The project comes
    /// only from the route.
    /// </summary>
    [HttpPost("account/{project}/login")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAuthResponse>))]
    [AllowAnonymous]
    [ApiRequireFeature(AuthFeatures.PseudoLogin)]
    public async Task<IActionResult> ApiLogin(string project, ApiPseudoLoginRequest request)
    {
        return (await _authService.LoginAsync(project, request))
            .AsActionResult();
    }

    /// <summary>
    /// The access token travels in the URL path rather than in a header. The response also lists
    /// the projects linked to the account.
    /// </summary>
    [HttpGet("account/{project}/info/{accessToken}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAuthWithLinkedProjectsResponse>))]
    [AllowAnonymous]
    [ApiRequireFeature(AuthFeatures.PseudoLogin)]
    public async Task<IActionResult> ApiGetAuthInfoWithTokenAsync(string project, string accessToken)
    {
        return (await _authService.GetAuthInfoWithLinkedProjectsAsync(project, accessToken))
            .AsActionResult();
    }

    /// <summary>
    /// Unlike the other token actions, this one is not marked AllowAnonymous. It reads the token,
    /// project and account type from the current request's RequestToken and MetaData, so it has no
    /// route parameters.
    /// </summary>
    [HttpPost("token/extend")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAccessTokenResponse>))]
    [ApiRequireFeature(AuthFeatures.PseudoLogin)]
    public async Task<IActionResult> ApiExtendTokenExpiry()
    {
        return (await _tokenService.ExtendTokenExpiryAsync(RequestToken, MetaData.Project, MetaData.AccountType))
            .AsActionResult();
    }

    [HttpPost("account/{project}/logout/{accessToken}")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [AllowAnonymous]
    [ApiRequireFeature(AuthFeatures.PseudoLogin)]
    public async Task<IActionResult> ApiLogout(string project, string accessToken)
    {
        // The project route value is accepted but not forwarded. Only the access token from the
        // path is revoked.
        return (await _tokenService.RevokeTokenAsync(accessToken))
            .AsActionResult();
    }

    /// <summary>
    /// The source project, the token and the target project all come from the route. SwapTokenAsync
    /// receives them in that order.
    /// </summary>
    [HttpPost("account/{project}/token/{accessToken}/swap/{targetProject}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAuthResponse>))]
    [AllowAnonymous]
    [ApiRequireFeature(AuthFeatures.TokenSwap)]
    public async Task<IActionResult> ApiSwapToken(string project, string accessToken, string targetProject)
    {
        return (await _authService.SwapTokenAsync(project, accessToken, targetProject))
            .AsActionResult();
    }

    /// <summary>
    /// Constructs the API controller with auth services.
    /// </summary>
    public ApiAuthController(
        IApiProjectService projectService,
        IApiAuthConfigurator apiAuthConfigurator,
        IApiWorkspaceService workspaceService,
        IApiAuthService apiAuthService,
        IApiAccountService apiAccountService,
        IApiTokenService apiTokenService,
        IApiStatsService apiStatsService,
        IApiProjectPurgeService projectPurgeService)
    {
        // Each injected service goes into the field the actions use. A field left unassigned here
        // would fail at the first action that uses it.
        _projectService = projectService;
        _projectPurgeService = projectPurgeService;
        _authConfigurator = apiAuthConfigurator;
        _workspaceService = workspaceService;
        _authService = apiAuthService;
        _accountService = apiAccountService;
        _tokenService = apiTokenService;
        _statsService = apiStatsService;
    }

    /// <summary>
    /// Resolves excluded endpoint "ControllerName.ActionName" keys for features that are deactivated.
    /// </summary>
    [NonAction]
    public static string[] GetExcludedEndpoints(IEnumerable<AuthFeatures> features)
    {
        // When the input is already a set it is reused; otherwise it is copied into a HashSet,
        // which drops repeated features. For example, [TokenSwap, TokenSwap] becomes {TokenSwap}.
        var excludedFeatures = features as ISet<AuthFeatures> ?? features.ToHashSet();

        // Each feature expands to its endpoint list, and Distinct keeps every name only once. For
        // example, {GuestAccount, TokenSwap} yields ApiGetGuestAccount,
        // ApiGetGuestAccountByWorkspace and ApiSwapToken as "ApiAuthController."-prefixed names,
        // three in total.
        return excludedFeatures
            .SelectMany(feature => GetExclusionsForFeature(feature, excludedFeatures))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Any feature not matched here, including values added to AuthFeatures later, maps to an empty
    /// array and hides no endpoint. When an action is renamed or added under a feature, its string
    /// here has to change with it, or the action stays reachable while the feature is off.
    /// </summary>
    private static string[] GetExclusionsForFeature(AuthFeatures feature, ISet<AuthFeatures> excludedFeatures) =>
        feature switch
        {
            AuthFeatures.Projects =>
            [
                "ApiAuthController.ApiCreateProject",
                "ApiAuthController.ApiGetProject",
                "ApiAuthController.ApiUpdateProject",
                "ApiAuthController.ApiUpdateOwnProject",
                "ApiAuthController.ApiDeleteProject",
                "ApiAuthController.ApiSetProjectActivationState",
                "ApiAuthController.ApiRequestProjectPurge",
                "ApiAuthController.ApiCancelProjectPurge",
                "ApiAuthController.ApiGetProjectPurge",
            ],

            AuthFeatures.Workspaces =>
            [
                "ApiAuthController.ApiListWorkspaces",
                "ApiAuthController.ApiGetWorkspace",
                "ApiAuthController.ApiCreateWorkspace",
                "ApiAuthController.ApiUpdateWorkspace",
                "ApiAuthController.ApiDeleteWorkspace",
                "ApiAuthController.ApiSetWorkspaceActivationState",
                "ApiAuthController.ApiListAccountsByWorkspace",
                "ApiAuthController.ApiCreateAccountByWorkspace",
                "ApiAuthController.ApiUpdateAccountByWorkspace",
                "ApiAuthController.ApiDeleteAccountByWorkspace",
                "ApiAuthController.ApiSetAccountCredentialsByWorkspace",
                "ApiAuthController.ApiSetAccountActivationStateByWorkspace",
                "ApiAuthController.ApiSetPermissionsForAccountByWorkspace",
                "ApiAuthController.ApiAddWorkspaceLink",
                "ApiAuthController.ApiRemoveWorkspaceLink",
                "ApiAuthController.ApiCreateApiKeyByWorkspace",
                "ApiAuthController.ApiUpdateApiKeyByWorkspace",
                "ApiAuthController.ApiListApiKeyByWorkspace",
            ],

            AuthFeatures.Accounts =>
            [
                "ApiAuthController.ApiListAccounts",
                "ApiAuthController.ApiCreateAccount",
                "ApiAuthController.ApiSetAccountCredentials",
                "ApiAuthController.ApiSetAccountType",
                "ApiAuthController.ApiUpdateAccount",
                "ApiAuthController.ApiDeleteAccount",
                "ApiAuthController.ApiSetAccountActivationState",
                "ApiAuthController.ApiGetPermissionsForAccount",
                "ApiAuthController.ApiSetPermissionsForAccount",
                "ApiAuthController.ApiSetOwnAccountCredentials",
                "ApiAuthController.ApiGetOwnTargetAccountTypes",
                "ApiAuthController.ApiCreateWorkspaceAccount",
                "ApiAuthController.ApiAttachWorkspace",
            ],

            AuthFeatures.GuestAccount =>
            [
                "ApiAuthController.ApiGetGuestAccount",
                "ApiAuthController.ApiGetGuestAccountByWorkspace",
            ],

            AuthFeatures.ApiKeys =>
            [
                "ApiAuthController.ApiGetApiKeyDetails",
                "ApiAuthController.ApiCreateApiKey",
                "ApiAuthController.ApiUpdateApiKey",
                "ApiAuthController.ApiCreateWorkspaceApiKey",
            ],

            AuthFeatures.TemporaryCredentials =>
            [
                "ApiAuthController.ApiCreateTemporaryCredential",
                "ApiAuthController.ApiListTemporaryCredentials",
                "ApiAuthController.ApiRevokeTemporaryCredential",
            ],

            AuthFeatures.PseudoLogin =>
            [
                "ApiAuthController.ApiLogin",
                "ApiAuthController.ApiLogout",
                "ApiAuthController.ApiGetAuthInfoWithTokenAsync",
                "ApiAuthController.ApiExtendTokenExpiry",
            ],

            AuthFeatures.TokenSwap =>
            [
                "ApiAuthController.ApiSwapToken",
            ],

            AuthFeatures.AuthStats =>
            [
                "ApiAuthController.ApiGetCounts",
            ],

            _ => [],
        };

    /// <summary>
    /// Returns the set of auth features currently activated by this service instance,
    /// based on the current auth configuration.
    /// </summary>
    [HttpGet("features")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiAuthFeaturesResponse>))]
    [AllowAnonymous]
    public IActionResult ApiGetAuthFeatures()
    {
        // This action is synchronous and anonymous and calls no service. It always reports error
        // code None together with the current ActivatedFeatures. It appears in no exclusion list,
        // so turning features off does not hide it.
        return ApiResponseFactory.Create(ResponseErrorCode.None, new ApiAuthFeaturesResponse
        {
            Features = ApiAuthActivatedFeatures.ActivatedFeatures,
        }).AsActionResult();
    }

    // PROJECT FUNCTIONS

    [HttpPost("project")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiCreateProject([FromBody] ApiProjectRequest request)
    {
        // The request body goes to the service unchanged.
        return (await _projectService.CreateProjectAsync(request))
            .AsActionResult();
    }

    [HttpGet("project/{reference}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiGetProject(string reference)
    {
        // One route serves both lookups. A reference that passes IsValidUUID is treated as a
        // project id. Anything else, such as a plain project name, is looked up by name.
        if (reference.IsValidUUID())
        {
            return (await _projectService.GetProjectByIdAsync(reference))
                .AsActionResult();
        }
        else
        {
            return (await _projectService.GetProjectAsync(reference))
                .AsActionResult();
        }
    }

    /// <summary>
    /// This route shares its shape with project/own. ASP.NET Core routing prefers the literal "own"
    /// segment over the {id} parameter, so PATCH project/own never lands here with id "own".
    /// </summary>
    [HttpPatch("project/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiUpdateProject(string id, [FromBody] ApiProjectRequest request)
    {
        return (await _projectService.UpdateProjectAsync(id, request))
            .AsActionResult();
    }

    [HttpPatch("project/own")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiUpdateOwnProject([FromBody] ApiProjectRequest request)
    {
        // The project id comes from the caller's MetaData, not from the route, so callers can only
        // update their own project this way.
        return (await _projectService.UpdateProjectAsync(MetaData.ProjectId, request))
            .AsActionResult();
    }

    [HttpDelete("project/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiDeleteProject(string id)
    {
        return (await _projectService.DeleteProjectAsync(id))
            .AsActionResult();
    }

    /// <summary>
    /// isActive comes from the query string and defaults to false. A request that leaves it out
    /// therefore deactivates the project.
    /// </summary>
    [HttpPost("project/activationState/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponseMessage))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiSetProjectActivationState(string id, [FromQuery(Name = "isActive")] bool isActive = false)
    {
        return (await _projectService.SetProjectActivationStateAsync(id, isActive))
            .AsActionResult();
    }

    // PROJECT PURGE

    [HttpPost("project/purge/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectPurgeResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiRequestProjectPurge(string id)
    {
        // The purge is requested against the route project id, and the caller's AccountId is
        // passed along with it.
        return (await _projectPurgeService.RequestPurgeAsync(id, MetaData.AccountId))
            .AsActionResult();
    }

    /// <summary>
    /// Request, cancel and get share the path project/purge/{id}. Only the HTTP verb (POST, DELETE
    /// or GET) tells them apart.
    /// </summary>
    [HttpDelete("project/purge/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectPurgeResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiCancelProjectPurge(string id)
    {
        return (await _projectPurgeService.CancelPurgeAsync(id))
            .AsActionResult();
    }

    [HttpGet("project/purge/{id}")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiProjectPurgeResponse>))]
    [ApiRequiredPermission("Projects")]
    [ApiRequireFeature(AuthFeatures.Projects)]
    public async Task<IActionResult> ApiGetProjectPurge(string id)
    {
        // Reads the current purge record for the project without changing it.
        return (await _projectPurgeService.GetPurgeAsync(id))
            .AsActionResult();
    }

    // AUTH STATS

    [HttpPost("stats/counts")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiStatsResponse>))]
    [ApiRequiredPermission("AuthStats")]
    [ApiRequireFeature(AuthFeatures.AuthStats)]
    public async Task<IActionResult> ApiGetCounts()
    {
        // This uses POST even though it takes no body or parameters. All filtering, if any, is
        // left to the stats service.
        return (await _statsService.ApiGetCountsAsync())
            .AsActionResult();
    }

    // TEMPORARY CREDENTIALS FUNCTIONS

    [HttpPost("account/{project}/temp-credentials/create")]
    [ProducesResponseType(200, Type = typeof(IApiResponse<ApiTemporaryCredentialResponse>))]
    [ApiRequireFeature(AuthFeatures.TemporaryCredentials)]
    public async Task<IActionResult> ApiCreateTemporaryCredential(string project, ApiCreateTemporaryCredentialRequest request)
    {
        // The project route value is not passed on. The credential is created for the caller's
        // AccountId from MetaData.
        return (await _accountService.CreateTemporaryCredentialAsync(MetaData.AccountId, request))
            .AsActionResult();
    }

    [HttpGet("account/{project}/temp-credentials/list")]
    [ProducesResponseType(200, Type = typeof(IApiListResponse<ApiTemporaryCredentialResponse>))]
    [ApiRequireFeature(AuthFeatures.TemporaryCredentials)]
    public async Task<IActionResult> ApiListTemporaryCredentials(string project)
    {
        // Only the caller's own credentials are listed, keyed by MetaData.AccountId. The project
        // route value has no effect on the result.
        return (await _accountService.ListTemporaryCredentialsAsync(MetaData.AccountId))
            .AsActionResult();
    }
}
