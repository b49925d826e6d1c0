/*
 * Base for per-project auth configuration. Subclasses supply the connection, token expiry, the
 * default account and a per-project permission map keyed by account type, and this class derives
 * permission sets, scope strings and account-targeting rules from them. Permission names come from
 * the public properties of TPermissions: Root gets all of them, Admin all but Projects and
 * AuthStats, and other types only the names in their map entry, minus those two. Scopes are
 * strings over 'CRUD', checked by IsValidPermissionScope and filled in by EnrichPermissionContent.
 * SetupDefaultAccountAsync bootstraps the default project, account, permissions and optional
 * workspace.
 */
using static Jalvavik.Api.Core.Types.TypedString;

using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Utils;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Auth.Identity.Abstract;

public abstract class BaseApiAuthConfigurator<TPermissions> : IApiAuthConfigurator where TPermissions : BaseApiPermissions
{
    public IEnumerable<AuthFeatures> ApiAuthFeatures => GetAuthFeatures();

    public IEnumerable<AuthFeatures> ExcludedApiAuthFeatures => GetExcludedAuthFeatures();

    protected virtual IEnumerable<AuthFeatures> GetAuthFeatures() =>
        [AuthFeatures.Projects, AuthFeatures.Workspaces, AuthFeatures.PseudoLogin, AuthFeatures.Accounts];

    /// <summary>
    /// Yields every AuthFeatures value missing from GetAuthFeatures, so overriding that method
    /// changes both feature lists together.
    /// </summary>
    private IEnumerable<AuthFeatures>
        GetExcludedAuthFeatures() =>
        Enum.GetValues(typeof(AuthFeatures)).Cast<AuthFeatures>().Except(GetAuthFeatures());

    /// <summary>
    /// An empty scope, or one rejected by IsValidStr, is accepted and means no access. The checks
    /// do not stop at the first problem, so a later rule can overwrite an earlier message, and the
    /// result is false whenever any message remains.
    /// </summary>
    private static bool IsValidPermissionScope(string permission, string scope, out string errorMessage)
    {
        errorMessage = "";
        if (scope.IsValidStr())
        {
            if (!scope.All(c => "CRUD".Contains(c, StringComparison.Ordinal)))
                errorMessage =
                    $"Invalid permission scope for '{permission}'. Scope must be empty or contain at least one character from the set 'CRUD'";
            var hasR = scope.Contains('R', StringComparison.Ordinal);
            var hasC = scope.Contains('C', StringComparison.Ordinal);
            var hasU = scope.Contains('U', StringComparison.Ordinal);
            var hasD = scope.Contains('D', StringComparison.Ordinal);
            // R is required alongside C, U or D, and D also requires C. For example, 'CRUD' and
            // 'R' pass, 'CU' fails for missing R, and 'RD' fails for missing C. 'RX' keeps the
            // invalid-character message, while 'XD' ends with the missing-R message.
            switch (hasR)
            {
                case false when (hasC || hasU || hasD):
                    errorMessage = $"Invalid permission scope for '{permission}'. Missing 'R' scope with {scope}.";
                    break;
                case true when (!hasC && hasD):
                    errorMessage = $"Invalid permission scope for '{permission}'. Missing 'C' scope with {scope}.";
                    break;
            }
        }

        return !errorMessage.IsValidStr();
    }


    /// <summary>
    /// For types other than Root and Admin, names are the distinct keys of the type's
    /// GetPermissionMap entry, or an empty list when the entry is absent, and are not checked
    /// against TPermissions. The hasOverride flag is evaluated after the removal step, comparing
    /// the trimmed list's count with the full property count.
    /// </summary>
    private (IList<string> names, bool hasOverride) GetPermissionsForAccount(string projectName,
        AuthApiAccountType accountType)
    {
        var permissionNames =
            typeof(TPermissions).GetProperties()
                .Select(x => x.Name)
                .ToList();

        // Mutates and returns the list it is given; Remove ignores names that are absent.
        IList<string> ExcludeRootAccountPermission(IList<string> permissionNames)
        {
            permissionNames.Remove("Projects");
            permissionNames.Remove("AuthStats");
            return permissionNames;
        }

        if (accountType == AuthApiAccountType.Root)
            return (permissionNames, false);

        if (accountType == AuthApiAccountType.Admin)
            return (ExcludeRootAccountPermission(permissionNames), false);

        var permissions = GetAllowedPermissionsForAccount(projectName, accountType).Distinct().ToList();

        return (ExcludeRootAccountPermission(permissions), permissionNames.Count != permissions.Count);
    }

    /// <summary>
    /// Gives the fallback scope used when neither JSON input supplies a value. Root and Admin get
    /// full CRUD; other types get the map value, or an empty string when the type or permission is
    /// not in the map.
    /// </summary>
    private string GetPermissionScopeValue(string permissionName,
        string projectName, AuthApiAccountType accountType)
    {
        if (accountType == AuthApiAccountType.Root)
            return "CRUD";

        if (accountType == AuthApiAccountType.Admin)
            return "CRUD";

        return GetMissingPermissionValueForAccount(projectName, accountType, permissionName);
    }

    /// <summary>
    /// Every property name must match an allowed permission for the type, compared
    /// case-insensitively, and its value text must pass IsValidPermissionScope; the first failure
    /// is returned. Any exception, including malformed JSON, a non-object root or an error from
    /// GetPermissionMap, produces the parse-failure message.
    /// </summary>
    public (bool isValid, string message) IsValidPermissionPartialContent(string json, string projectName,
        AuthApiAccountType accountType)
    {
        try
        {
            var permissionNames = GetPermissionsForAccount(projectName, accountType).names;

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Iterate over each property in the JSON object
            foreach (var reqProperty in root.EnumerateObject())
            {
                if (permissionNames.Any(ap => ap.Equals(reqProperty.Name, StringComparison.OrdinalIgnoreCase)) ==
                    false)
                    return (false, $"'{reqProperty.Name}' not found in '{accountType}' permissions");

                if (!IsValidPermissionScope(reqProperty.Name, reqProperty.Value.ToString(),
                        out var errorMessage))
                    return (false, errorMessage);
            }

            return (true, string.Empty);
        }
        catch
        {
            return (false, "Failed to parse json object");
        }
    }

    /// <summary>
    /// Passes empty strings as both the stored and the override JSON, so GetPermissionScopeValue
    /// supplies every entry that ParsePermissions does not.
    /// </summary>
    public Dictionary<string, string> GetNewAccountPermissionsForAccount(string projectName,
        AuthApiAccountType accountType) =>
        EnrichPermissionContent("", "",
            projectName, accountType);

    /// <summary>
    /// The output keys are exactly the allowed names for the type, in the same order. Override JSON
    /// wins over stored JSON, which wins over the default scope, and JSON keys that are not allowed
    /// are dropped. Lookups use the lower-cased name. For example, with allowed [Users, Logs],
    /// override {users:"R"} and stored {users:"CRUD", logs:"R"}, the result is Users=R and Logs=R.
    /// </summary>
    public Dictionary<string, string> EnrichPermissionContent(string json, string overrideJson,
        string projectName, AuthApiAccountType accountType)
    {
        var jsonPermissions = json.ParsePermissions(true);
        var jsonOverridePermissions = overrideJson.ParsePermissions(true);

        var permissionNames = GetPermissionsForAccount(projectName, accountType).names;

        var result = new Dictionary<string, string>();
        foreach (var permission in permissionNames)
        {
            if (jsonOverridePermissions.TryGetValue(permission.ToLower(), out var value))
            {
                result.Add(permission, value);
                continue;
            }

            if (jsonPermissions.TryGetValue(permission.ToLower(), out var jsonValue))
            {
                result.Add(permission, jsonValue);
                continue;
            }

            var missingValue = GetPermissionScopeValue(permission, projectName, accountType);
            result.Add(permission, missingValue);
        }

        return result ?? throw new ApiFatalException("Unable to parse updated permission json");
    }

    /// <summary>
    /// The order of checks matters. A same-type request throws first, so Root targeting Root and
    /// Admin targeting Admin are refused; Root as a target always throws. A Root asker then passes,
    /// an Admin target throws for anyone else, and an Admin asker passes. Other askers are allowed
    /// only if the project's creation-target map lists the target, and a missing entry returns
    /// false rather than throwing.
    /// </summary>
    public bool EvaluateAccountAccess(string projectName, AuthApiAccountType askingAccountType,
        AuthApiAccountType targetAccountType)
    {
        if (askingAccountType == targetAccountType)
            throw new ApiForbiddenException("Asking account type cannot be the same as target account type");

        if (targetAccountType == AuthApiAccountType.Root)
            throw new ApiForbiddenException("Root account is not a valid target");

        if (askingAccountType == AuthApiAccountType.Root)
            return true;

        if (targetAccountType == AuthApiAccountType.Admin && askingAccountType != AuthApiAccountType.Root)
            throw new ApiForbiddenException("Only Root account can target Admin account");

        if (askingAccountType == AuthApiAccountType.Admin)
            return true;

        return GetAccountCreationTargetsMap(projectName).TryGetValue(askingAccountType, out var targetAccountTypes) &&
               targetAccountTypes.Contains(targetAccountType);
    }

    /// <summary>
    /// Root gets every type except Root, so Admin is included, and Admin gets every type except
    /// Root and Admin. Other askers get their map entry with Root and Admin removed, or an empty
    /// array when there is no entry. The asker's own type stays in the result if the map lists it.
    /// </summary>
    public AuthApiAccountType[] GetTargetAccountTypesFor(string projectName, AuthApiAccountType askingAccountType)
    {
        AuthApiAccountType[] ExcludeMainAccountTypes(AuthApiAccountType[] accountTypes) =>
            accountTypes.Where(t => t != AuthApiAccountType.Root && t != AuthApiAccountType.Admin).ToArray();

        if (askingAccountType == AuthApiAccountType.Root)
            return AuthApiAccountType.GetAccountTypes();

        if (askingAccountType == AuthApiAccountType.Admin)
            return ExcludeMainAccountTypes(AuthApiAccountType.GetAccountTypes());


        if (!GetAccountCreationTargetsMap(projectName).TryGetValue(askingAccountType, out var targetAccountTypes))
            return [];

        return ExcludeMainAccountTypes(targetAccountTypes);
    }

    /// <summary>
    /// The default map is empty, so without an override every asker other than Root and Admin can
    /// target no account type.
    /// </summary>
    protected virtual
        Dictionary<AuthApiAccountType, AuthApiAccountType[]
        >
        GetAccountCreationTargetsMap(string projectName) => [];

    /// <summary>
    /// The default accepts every email with a NoError response.
    /// </summary>
    public virtual Task<IApiResponseMessage> ValidateAccountEmailAsync(string projectName, string email)
    {
        return Task.FromResult<IApiResponseMessage>(ApiResponseFactory.Create(ResponseErrorCode.NoError));
    }

    /// <summary>
    /// The default purge delay is 30 days for every project, and the check interval below defaults
    /// to one hour.
    /// </summary>
    public virtual TimeSpan GetProjectPurgeDelay(string projectName)
    {
        return TimeSpan.FromDays(30);
    }

    public virtual TimeSpan ProjectPurgeCheckInterval => TimeSpan.FromHours(1);

    /// <summary>
    /// The default yields null custom metadata for every account.
    /// </summary>
    public virtual Task<object> EnrichCustomMetaDataAsync(ApiCompleteAccountResponse accountResponse)
        => Task.FromResult<object>(null!);

    /// <summary>
    /// Returns an empty string when either the account type or the permission is absent from the
    /// project's map.
    /// </summary>
    private string GetMissingPermissionValueForAccount(string projectName, AuthApiAccountType accountType,
        string permission)
    {
        var permissionMap = GetPermissionMap(projectName);
        if (!permissionMap.TryGetValue(accountType, out var permissions))
            return "";
        return !permissions.TryGetValue(permission, out var scope) ? "" : scope;
    }

    /// <summary>
    /// Returns only the keys of the type's map entry, ignoring the scope values, or an empty list
    /// when the type has no entry.
    /// </summary>
    private IList<string> GetAllowedPermissionsForAccount(string projectName, AuthApiAccountType accountType)
    {
        var permissionMap = GetPermissionMap(projectName);
        if (!permissionMap.TryGetValue(accountType, out var permissions))
            return [];
        return permissions.Keys.ToList();
    }

    public abstract string ConnectionString { get; }

    public abstract UnitOfWorkDriverType DriverType { get; }

    public abstract int GetTokenExpiryMinutes(string projectName, AuthApiAccountType accountType);

    public abstract int TokenMetaDataCacheExpirySeconds { get; }

    public abstract ApiDefaultAccount DefaultAccount { get; }

    public abstract void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<System.Data.IDbTransaction> options);

    /// <summary>
    /// Maps each account type to its permission names and default scopes for a project. It is
    /// called afresh on every lookup, including once per permission that falls back to a default
    /// during enrichment.
    /// </summary>
    public abstract Dictionary<AuthApiAccountType, Dictionary<string, string>>
        GetPermissionMap(string projectName);

    /// <summary>
    /// The steps run in a fixed order: the project, then the account inside it, then permissions
    /// derived from the created account's type, then the optional workspace. A failing step logs
    /// and throws ApiFatalException, so none of the later steps run.
    /// </summary>
    public virtual async Task SetupDefaultAccountAsync(IServiceProvider services)
    {
        var projectService = services.GetRequiredService<IApiProjectService>();
        var accountService = services.GetRequiredService<IApiAccountService>();
        var workspaceService = services.GetRequiredService<IApiWorkspaceService>();
        var monitoring = services.GetRequiredService<IMonitoringService>();

        var defaultAccount = DefaultAccount;

        var createdProject = await CreateDefaultProjectAsync(monitoring, projectService, defaultAccount.Project);

        var account = await CreateAccountAsync(monitoring, accountService, defaultAccount.Project.Name,
            defaultAccount.Account);

        var permissions =
            GetNewAccountPermissionsForAccount(createdProject.Name, account.AccountType);

        await SetDefaultPermissionsAsync(monitoring, accountService, account.AccountId, permissions);

        if (defaultAccount.Workspace != null)
        {
            await CreateAndLinkDefaultWorkspaceAsync(monitoring, accountService, workspaceService,
                defaultAccount.Workspace, account);
        }
    }

    private static async Task<ApiProjectResponse> CreateDefaultProjectAsync(IMonitoringService monitoring,
        IApiProjectService projectService, ApiProjectRequest project)
    {
        var projectResult = await projectService.CreateProjectAsync(project);
        if (!projectResult.IsApiSuccess)
        {
            monitoring.LogError(projectResult.AsString());
            throw new ApiFatalException("Unable to create default project " + projectResult.AsString());
        }

        return projectResult.Response!;
    }

    private static async Task<ApiCompleteAccountResponse> CreateAccountAsync(IMonitoringService monitoring,
        IApiAccountService accountService, string projectName, ApiCreateAccountRequest account)
    {
        var result = await accountService.CreateAccountAsync(projectName, AuthApiAccountType.Root,
            ApiCreateAccountWithLinkRequest.FromAccount(account));

        if (!result.IsApiSuccess)
        {
            monitoring.LogError(result.AsString());
            throw new ApiFatalException("Unable to create default account " + result.AsString());
        }

        return result.Response!;
    }

    private static async Task SetDefaultPermissionsAsync(IMonitoringService monitoring,
        IApiAccountService accountService, string accountId, object permissions)
    {
        var permissionsResult = await accountService.SetPermissionsAsync(accountId, permissions);
        if (!permissionsResult.IsApiSuccess)
        {
            monitoring.LogError(permissionsResult.AsString());
            throw new ApiFatalException("Unable to set default permissions " + permissionsResult.AsString());
        }
    }

    private static async Task CreateAndLinkDefaultWorkspaceAsync(IMonitoringService monitoring,
        IApiAccountService accountService, IApiWorkspaceService workspaceService, ApiWorkspaceRequest workspace,
        ApiCompleteAccountResponse account)
    {
        // Writes the account's project id onto the workspace request object passed in, so the
        // workspace is created in the account's project.
        workspace.ProjectId = account.ProjectId;
        var workspaceResult = await workspaceService.CreateWorkspaceAsync(workspace);
        if (!workspaceResult.IsApiSuccess)
        {
            monitoring.LogError(workspaceResult.AsString());
            throw new ApiFatalException("Unable to create default workspace:! " + workspaceResult.AsString());
        }

        // Links the workspace by project and workspace name, not by id.
        await accountService.AddWorkspaceLinkAsync(account.AccountId, account.Project, workspace.Name);
    }
}
