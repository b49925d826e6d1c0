/*
 * Abstract base that a concrete configurator extends to supply the connection settings, token
 * lifetimes, default account and permission defaults for one permission type. Its main shared work
 * is checking permission JSON against the public properties of TPermissions and merging stored and
 * override permission JSON into a complete permission object. Each scope is a string of the
 * letters C, R, U and D, and the scope rules are enforced in one place used by both validators.
 * SetupDefaultAccountAsync creates the default project, then its account, then that account's
 * permissions, stopping with ApiFatalException at the first step that does not report success.
 */
namespace Jalvavik.Api.Auth.Identity.Abstract;

using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Extensions;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Api.Data;

public abstract class BasApiAuthConfigurator<TPermissions>: IApiAuthConfigurator
    where TPermissions : BaseApiPermissions {

    public abstract string ConnectionString { get; }
    public abstract UnitOfWorkDriverType DriverType { get; }
    public abstract void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<System.Data.IDbTransaction> options);

    public abstract ApiDefaultAccount<TPermissions> DefaultAccount {get;}
    /// <summary>
    /// These properties are recomputed on every read from the virtual methods, so overrides in a
    /// derived class take effect here.
    /// </summary>
    public IEnumerable<AuthFeatures> ApiAuthFeatures => this.GetAuthFeatures();
    public IEnumerable<AuthFeatures> ExcludedApiAuthFeatures => this.GetExcludedAuthFeatures();
    public string[] ExcludedPermissionsFromEnrichment => this.GetExcludedPermissionsFromEnrichment();
    public abstract int DefaultTokenExpiryMinutes { get; }
    public abstract int TokenMetaDataCacheExpirySeconds { get; }
    public abstract Task<IAuthContextMetaData> EnrichMetaDataAsync(ApiCompleteAccountResponse accountResponse);

    protected virtual IEnumerable<AuthFeatures> GetAuthFeatures(){
        return new[] { AuthFeatures.Projects, AuthFeatures.Workspaces, AuthFeatures.PseudoLogin, AuthFeatures.Accounts };
    }

    private IEnumerable<AuthFeatures> GetExcludedAuthFeatures(){
        // Except yields every AuthFeatures value not in GetAuthFeatures, with duplicates removed,
        // so the enabled and excluded sets never overlap.
        var allFeatures = Enum.GetValues(typeof(AuthFeatures)).Cast<AuthFeatures>();
        var apiAuthFeatures = this.GetAuthFeatures();
        return allFeatures.Except(apiAuthFeatures);
    }

    protected virtual string[] GetExcludedPermissionsFromEnrichment()
    {
        // These names are matched against TPermissions property names through GetCompareStr in
        // EnrichPermissionContent, so they only take effect where such a property exists.
        return new[] { "Projects", "Workspaces", "ListWorkspaces", "Accounts", "AuthStats", "ChangeAccountPermissions" };
    }

    /// <summary>
    /// Full validation: every TPermissions property must be present with a valid scope. Extra JSON
    /// keys are ignored. Any exception, including a root that is not an object, is reported as a
    /// parse failure.
    /// </summary>
    public (bool, string) IsValidPermissionContent(string json, bool strictCompare)
    {
        var parsedPermissions = new Dictionary<string, string>();

        try
        {
            using var jsonDocument = JsonDocument.Parse(json);
            var root = jsonDocument.RootElement;

            foreach (var property in root.EnumerateObject())
            {
                // Two JSON keys that map to the same compare string make Add throw, and the catch
                // reports this as a parse failure.
                parsedPermissions.Add(
                    PermissionStrExtension.GetCompareStr(property.Name, strictCompare),
                    property.Value.ToString());
            }

            // GetProperties returns public instance properties, including those inherited from
            // BaseApiPermissions, and each one is required.
            var properties = typeof(TPermissions).GetProperties();
            for (var i = 0; i < properties.Length; i++){
                // The message names the C# property, not the JSON spelling that was expected.
                if (!parsedPermissions.TryGetValue(PermissionStrExtension.GetCompareStr(properties[i].Name, strictCompare), out var scope)){
                    return (false, "Expected " + properties[i].Name);
                }

                if (!this.ValidatePermissionScope(properties[i].Name, scope, out var errorMessage)){
                    return (false, errorMessage);
                }
            }
            return (true, "");
        }
        catch
        {
            return (false, "Failed to parse json object");
        }
    }

    /// <summary>
    /// Partial validation: keys may be missing, but every key present must map to a TPermissions
    /// property and carry a valid scope.
    /// </summary>
    public (bool, string) IsValidPermissionPartialContent(string json, bool strictCompare)
    {
        try
        {
            // ToDictionary throws if two property names share a compare string, and that case also
            // lands in the catch.
            var properties = typeof(TPermissions).GetProperties().ToDictionary(property => PermissionStrExtension.GetCompareStr(property.Name, strictCompare));
            using var jsonDocument = JsonDocument.Parse(json);
            var root = jsonDocument.RootElement;
            foreach (var property in root.EnumerateObject()){
                if (!properties.TryGetValue(PermissionStrExtension.GetCompareStr(property.Name, strictCompare), out var _)){
                    return (false, "Expected " + property.Name);
                }

                if (!this.ValidatePermissionScope(property.Name, property.Value.ToString(), out var errorMessage)){
                    return (false, errorMessage);
                }
            }
            return (true, "");
        }
        catch
        {
            return (false, "Failed to parse json object");
        }
    }

    /// <summary>
    /// Returns false with a message when the scope uses letters outside CRUD, has C, U or D without
    /// R, or has U or D with R but without C. For example "R", "RC" and "CRUD" pass, while "RU" and
    /// "C" fail. A scope for which IsValidStr is false is not checked and passes.
    /// </summary>
    private bool ValidatePermissionScope(string permission, string scope, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (scope.IsValidStr()){
            if (!scope.All(c => "CRUD".Contains(c, StringComparison.Ordinal))){
                errorMessage = $"Invalid permission scope for '{permission}'. Scope must be empty or contain at least one character from the set 'CRUD'";
            }
            // The letter checks below can replace the earlier invalid-character message, but the
            // result stays false.
            var containsR = scope.Contains('R', StringComparison.Ordinal);
            var containsC = scope.Contains('C', StringComparison.Ordinal);
            var containsU = scope.Contains('U', StringComparison.Ordinal);
            var containsD = scope.Contains('D', StringComparison.Ordinal);
            if (!containsR && (containsC || containsU || containsD)){
                errorMessage = $"Invalid permission scope for '{permission}'. Missing 'R' scope with {scope}.";
            }else if(containsR && !containsC && (containsD || containsU)){
                errorMessage = $"Invalid permission scope for '{permission}'. Missing 'C' scope with {scope}.";
            }
        }
        return !errorMessage.IsValidStr();
    }

    /// <summary>
    /// The stored permissions must contain a Projects entry, or the dictionary indexer throws
    /// KeyNotFoundException out of this method.
    /// </summary>
    public object EnrichPermissionContent(string json, string overrideJson, bool strictCompare, bool excludePermissionsForNonProjectAdmin)
    {
        var permissions = StringUtils.ParsePermissions(json, strictCompare);
        var overridePermissions = StringUtils.ParsePermissions(overrideJson, strictCompare);

        var projectPermissionValue = permissions[PermissionStrExtension.GetCompareStr("Projects", strictCompare)];
        // The account counts as project admin only if its Projects scope holds all four letters,
        // in any order. "DURC" qualifies, but "CRU" does not.
        var isProjectAdmin = "CRUD".All(c => projectPermissionValue.Contains(c, StringComparison.Ordinal));

        // Permissions are dropped only when the caller asks for it and the account is not a
        // project admin.
        var excludedPermissionsFromEnrichment = excludePermissionsForNonProjectAdmin && !isProjectAdmin
            ? this.ExcludedPermissionsFromEnrichment
            : Array.Empty<string>();

        var properties = typeof(TPermissions).GetProperties().Where(
            p => !excludedPermissionsFromEnrichment.Any(ep => PermissionStrExtension.GetCompareStr(ep, strictCompare) == PermissionStrExtension.GetCompareStr(p.Name, strictCompare)))
        .ToArray();

        // The JSON is built by hand with the C# property names as keys. Values are looked up by
        // compare string, giving output such as { "Projects":"CRUD", "Accounts":"R" }.
        var response = "{ ";
        for (var i = 0; i < properties.Length; i++)
        {
            var propertyName = PermissionStrExtension.GetCompareStr(properties[i].Name, strictCompare);
            var value = GetPropertyValue(permissions, overridePermissions, propertyName, isProjectAdmin);
            response += $"\"{properties[i].Name}\":\"{value}\"";

            if (i < properties.Length - 1)
            {
                response += ", ";
            }
        }
        response += " }";

        if (excludedPermissionsFromEnrichment.Any()){
            // With some properties removed, the text no longer describes a full TPermissions, so
            // it is returned as an untyped System.Text.Json result instead.
            return JsonSerializer.Deserialize<dynamic>(response) ?? throw new ApiFatalException("Unable to parse updated permission json");
        }else{
            var typedPermissions = JsonSerializer.Deserialize<TPermissions>(response);
            if (typedPermissions is null){
                throw new ApiFatalException("Unable to parse updated permission json");
            }else{
                return typedPermissions;
            }
        }
    }

    /// <summary>
    /// The override value wins, then the stored value, then the derived class's default for the
    /// caller's admin status. For example, with stored Accounts "R" and override Accounts "CR", the
    /// result is "CR".
    /// </summary>
    private string GetPropertyValue(
        Dictionary<string, string> permissions, Dictionary<string, string> overridePermissions,
        string propertyName, bool isProjectAdmin
    )
    {
        if (overridePermissions.TryGetValue(propertyName, out var value)){
            return value;
        }else if (permissions.TryGetValue(propertyName, out value)){
            return value;
        }else if (!isProjectAdmin){
            return this.GetMissingPermissionValueForNonProjectAdmin();
        }else{
            return this.GetMissingPermissionValueForProjectAdmin();
        }
    }

    public abstract TPermissions GetNewAccountPermissions();
    public abstract string GetMissingPermissionValueForProjectAdmin();
    public abstract string GetMissingPermissionValueForNonProjectAdmin();
    /// <summary>
    /// Boxes the typed permissions for callers that use the non-generic interface.
    /// </summary>
    public object GetNewAccountPermissionsRaw(){
        return this.GetNewAccountPermissions();
    }

    /// <summary>
    /// Required services are resolved up front, so a missing registration fails before any data is
    /// written.
    /// </summary>
    public virtual async Task SetupDefaultAccountAsync(IServiceProvider services){
        var projectService = services.GetRequiredService<IApiProjectService>();
        var accountService = services.GetRequiredService<IApiAccountService>();
        var _ = services.GetRequiredService<IApiAuthService>();

        var defaultAccount = this.DefaultAccount;

        await CreateProjectAsync(projectService, defaultAccount.Project);
        // Confirms that the new project can be queried and throws if it cannot.
        await GetProjectIdAsync(projectService, defaultAccount.Project.Name);
        // The account is created under the project name, and its returned AccountId is what the
        // permissions are set on.
        var accountResponse = await CreateAccountAsync(accountService, defaultAccount.Project.Name, defaultAccount.Account);
        await SetPermissionsAsync(accountService, accountResponse.AccountId, defaultAccount.Permissions);
    }

    private static async Task CreateProjectAsync(IApiProjectService projectService, ApiProjectRequest project)
    {
        var response = await projectService.CreateProjectAsync(project);
        // A null ErrorCode fails the type pattern and is treated as failure, the same as any code
        // other than Success.
        if (response.ErrorCode is not ResponseErrorCode code || code != ResponseErrorCode.Success) {
            throw new ApiFatalException("Unable to create default project");
        }
    }

    private static async Task<string> GetProjectIdAsync(IApiProjectService projectService, string projectName)
    {
        var response = await projectService.GetProjectAsync(projectName);
        if (response.ErrorCode is not ResponseErrorCode code || code != ResponseErrorCode.Success) {
            throw new ApiFatalException("Unable to query default project");
        }
        return response.Response.Id;
    }

    private static async Task<ApiCompleteAccountResponse> CreateAccountAsync(IApiAccountService accountService, string projectName, ApiCreateAccountRequest account)
    {
        // The account is created with "standard" for both string arguments and an empty array
        // passed to FromAccount.
        var response = await accountService.CreateAccountAsync(projectName, "standard", "standard", ApiCreateAccountWithLinkRequest.FromAccount(account, Array.Empty<string>()));
        // A successful code with a null Response still counts as failure, because the account id
        // is needed next.
        if (response.ErrorCode is not ResponseErrorCode code || code != ResponseErrorCode.Success || response.Response is null) {
            throw new ApiFatalException("Unable to create default account");
        }
        return response.Response;
    }

    private static async Task SetPermissionsAsync(IApiAccountService accountService, string accountId, object permissions)
    {
        var response = await accountService.SetPermissionsAsync(accountId, permissions);
        if (response.ErrorCode is not ResponseErrorCode code || code != ResponseErrorCode.Success) {
            throw new ApiFatalException("Unable to set default permissions");
        }
    }
}
