/*
 * Declares the contract for managing accounts: listing and lookup, creation, API keys, passwords
 * and temporary credentials, activation, workspace links, permissions, batch setup and cache
 * invalidation. Calls that only change state return an IApiResponseMessage, while reads and
 * creations return a typed response. Most changing calls take an optional AuthOperationConstraints
 * argument that defaults to null.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

public interface IApiAccountService
{
    /// <summary>
    /// Paging uses begin and count. Results are filtered by project, by the workspaces array and by
    /// the account types, and search defaults to null when it is left out.
    /// </summary>
    Task<IApiPagedListResponse<ApiAccountWithLinksResponse>> ListAsync(string project, string[] workspaces, AuthApiAccountType[] accountTypes, int begin, int count, string? search = null);

    Task<IApiResponse<ApiCompleteAccountResponse>> GetCompleteAccountAsync(string accountId);
    Task<IApiResponse<ApiCompleteAccountResponse>> GetAccountByPseudoAsync(string project, string pseudo);
    Task<IEnumerable<ApiProjectLinkResponse>> GetLinkedProjectsByEmailAsync(string email);
    /// <summary>
    /// The two CreateAccountAsync overloads differ only in the request type, so the compiler picks
    /// the overload from the DTO the caller passes.
    /// </summary>
    Task<IApiResponse<ApiCompleteAccountResponse>> CreateAccountAsync(string project, AuthApiAccountType accountType, ApiCreateAccountWithLinkRequest request, AuthOperationConstraints? setterConstraints = null);
    Task<IApiResponse<ApiCompleteAccountResponse>> CreateAccountAsync(string project, AuthApiAccountType accountType, ApiCreateAccountWithLinkIdRequest request, AuthOperationConstraints? setterConstraints = null);

    /// <summary>
    /// The key is looked up by its string value and returned as a complete account response.
    /// </summary>
    Task<IApiResponse<ApiCompleteAccountResponse>> GetApiKeyDetailsAsync(string apiKey);
    Task<IApiPagedListResponse<ApiAccountResponse>> ListApiKeysWithDetailsAsync(string project, string[] workspaces, int begin, int count);
    /// <summary>
    /// The workspaces parameter is nullable here, while ListApiKeysWithDetailsAsync requires a
    /// non-null array.
    /// </summary>
    Task<IApiResponse<ApiCompleteAccountResponse>> CreateApiKeyAsync(string project, string[]? workspaces, ApiApiKeyRequest request, AuthOperationConstraints? setterConstraints = null);
    Task<IApiResponseMessage> UpdateApiKeyAsync(string project, ApiUpdateApiKeyRequest request, AuthOperationConstraints? setterConstraints = null);
    
    Task<IApiResponseMessage> SetAccountTypeAsync(string accountId, AuthApiAccountType accountType, AuthOperationConstraints? setterConstraints = null);
    Task<IApiResponseMessage> SetAccountCredentialsAsync(string accountId, string password, AuthOperationConstraints? setterConstraints = null);
    /// <summary>
    /// The check returns only a message response and gives back no account data.
    /// </summary>
    Task<IApiResponseMessage> CheckAccountCredentialsAsync(string accountId, string password);
    
    Task<IApiResponse<ApiTemporaryCredentialResponse>> CreateTemporaryCredentialAsync(string accountId, ApiCreateTemporaryCredentialRequest request);
    Task<IApiListResponse<ApiTemporaryCredentialResponse>> ListTemporaryCredentialsAsync(string accountId);
    /// <summary>
    /// Revoking needs both the account id and the credential id.
    /// </summary>
    Task<IApiResponseMessage> RevokeTemporaryCredentialAsync(string accountId, string credentialId);

    Task<IApiResponseMessage> DeleteAccountAsync(string accountId, AuthOperationConstraints? setterConstraints = null);
    Task<IApiResponseMessage> UpdateAccountAsync(string accountId, ApiAccountRequest request, AuthOperationConstraints? setterConstraints = null);
    Task<IApiResponseMessage> SetAccountActivationStateAsync(string accountId, bool isActive, AuthOperationConstraints? setterConstraints = null);
    
    /// <summary>
    /// Workspace links can be addressed by project name plus workspace name, or by a single
    /// workspace id. Add and remove each have both forms.
    /// </summary>
    Task<IApiResponseMessage> AddWorkspaceLinkAsync(string accountId, string project, string workspace);
    Task<IApiResponseMessage> AddWorkspaceLinkAsync(string accountId, string workspaceId);
    Task<IApiResponseMessage> RemoveWorkspaceLinkAsync(string accountId, string project, string workspace);
    Task<IApiResponseMessage> RemoveWorkspaceLinkAsync(string accountId, string workspaceId);

    Task<IApiResponse<ApiPermissionResponse>> GetAccountPermissionsAsync(string accountId, string project, AuthOperationConstraints? setterConstraints = null);
    /// <summary>
    /// Permissions are typed as object, so the signature sets no shape for them.
    /// </summary>
    Task<IApiResponseMessage> SetPermissionsAsync(string targetAccountId, object permissions, AuthOperationConstraints? setterConstraints = null);

    /// <summary>
    /// Every request in the list is set up in the same project, workspace and account type, and the
    /// call returns one combined batch result.
    /// </summary>
    Task<IApiResponse<ApiAccountBatchCreationResult>> BatchAccountSetupAsync(string project, string workspace, AuthApiAccountType accountType, IList<ApiCreateAccountRequest> accountsRequest);
    
    /// <summary>
    /// Both invalidation calls are synchronous and return void. They take an account id or a
    /// project id.
    /// </summary>
    void InvalidateAuthInfoCacheForAccount(string accountId);
    void InvalidateAuthInfoCacheForProject(string projectId);
}
