/*
 * Manages the accounts of projects: listing and lookup, creation of user accounts and API keys,
 * permanent and temporary credentials, activation, deletion, workspace links, permissions and
 * account type. Many mutating methods first pass optional setter constraints through
 * ValidateConstraintsAsync, then call the repositories, and after a persisted change call
 * InvalidateAuthInfoCacheForAccount so both memory caches drop entries for that account. Creation
 * goes through DoCreateAccountAsync, which inserts the row and then assigns default permissions
 * through SetPermissionsAsync. The public create methods then re-read the account to get its id
 * and add workspace links. GetCompleteAccountResponseAsync builds the full account view and throws
 * ApiFailedException when an account has no permission record; other failures come back as
 * response objects carrying a ResponseErrorCode.
 */
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Api.Auth.Identity.Repository;
using Jalvavik.Api.Auth.Identity.Tokens;
using Jalvavik.Api.Auth.Tokens;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Mapper;
using Jalvavik.Core.Utils;
using static Jalvavik.Localization.Translator;
using static Jalvavik.Localization.TranslatorExtension;
using Jalvavik.Core.Extensions;
using Jalvavik.Api.Auth.Identity.Diagnostics;
using System.Text.Json;

namespace Jalvavik.Api.Auth.Identity.Services;

/// <summary>
/// Provides methods to interact with account repository.
/// Throws <see cref="ApiFailedException"/> if an account has no permission setup.
/// </summary>
internal class ApiAccountService : IApiAccountService
{
    private readonly ITypeMapper                        _mapper;
    private readonly IApiAccountRepository              _accountRepository;
    private readonly IApiProjectRepository              _projectRepository;
    private readonly IApiWorkspaceRepository            _workspaceRepository;
    private readonly IApiWorkspaceLinkRepository        _workspaceLinkRepository;
    private readonly IApiPermissionRepository           _permissionRepository;
    private readonly IApiCredentialRepository           _credentialRepository;
    private readonly IApiTemporaryCredentialRepository  _temporaryCredentialRepository;
    private readonly IApiAccessTokenRepository          _accessTokenRepository;
    /// <summary>
    /// Cached values expose AccountId and ProjectId, and both invalidation methods purge entries by
    /// matching on them. The string key is not used for removal.
    /// </summary>
    private readonly IApiMemoryCache<string, IAuthContextMetaData>  _metaDataCache;
    /// <summary>
    /// Purged together with the metadata cache, by the same account or project predicate.
    /// </summary>
    private readonly IApiMemoryCache<string, ApiAuthResponse>       _authInfoMemoryCache;
    /// <summary>
    /// Used only to resolve lifecycle handlers when they are needed, not when the service is
    /// constructed.
    /// </summary>
    private readonly IServiceProvider                   _serviceProvider;

    private readonly ServiceConfiguratorProvider<IApiAuthConfigurator> _authConfiguratorProvider;   
    /// <summary>
    /// Calls GetInstance on every read, so each use of AuthConfigurator in a method asks the
    /// provider again rather than holding one captured instance.
    /// </summary>
    private IApiAuthConfigurator AuthConfigurator => _authConfiguratorProvider.GetInstance();

    /// <summary>
    /// Enumerates GetServices on every read. A method that reads it once and loops sees one
    /// resolved set of handlers; zero registrations simply makes the notification loops do nothing.
    /// </summary>
    private IEnumerable<IApiAccountLifecycleHandler> LifecycleHandlers => _serviceProvider.GetServices<IApiAccountLifecycleHandler>();

    /// <summary>
    /// Only stores the injected dependencies. No argument is checked here, so a null dependency
    /// shows up on first use.
    /// </summary>
    public ApiAccountService(
        ITypeMapper                             mapper,
        ServiceConfiguratorProvider<IApiAuthConfigurator> authConfiguratorProvider,
        IApiAccountRepository                   accountRepository,
        IApiProjectRepository                   projectRepository,
        IApiWorkspaceRepository                 workspaceRepository,
        IApiWorkspaceLinkRepository             workspaceLinkRepository,
        IApiPermissionRepository                permissionRepository,
        IApiAccessTokenRepository               accessTokenRepository,
        IApiCredentialRepository                credentialRepository,
        IApiTemporaryCredentialRepository       temporaryCredentialRepository,
        IApiMemoryCache<string, IAuthContextMetaData>     metaDataCache,
        IApiMemoryCache<string, ApiAuthResponse> authInfoMemoryCache,
        IServiceProvider                        serviceProvider)
    {
        _mapper                     = mapper;
        _authConfiguratorProvider   = authConfiguratorProvider;
        _accountRepository          = accountRepository;
        _projectRepository          = projectRepository;
        _workspaceRepository        = workspaceRepository;
        _workspaceLinkRepository    = workspaceLinkRepository;
        _permissionRepository       = permissionRepository;
        _accessTokenRepository      = accessTokenRepository;
        _credentialRepository              = credentialRepository;
        _temporaryCredentialRepository     = temporaryCredentialRepository;
        _metaDataCache              = metaDataCache;
        _authInfoMemoryCache        = authInfoMemoryCache;
        _serviceProvider            = serviceProvider;
    }

    /// <summary>
    /// Pages in memory: the repository returns every account of the project matching the types and
    /// workspaces, the optional search filters them, and then Skip and Take cut the page. The total
    /// is counted after the search but before paging. For example, 25 matches with begin 20 and
    /// count 10 give 5 items and a total of 25.
    /// </summary>
    public async Task<IApiPagedListResponse<ApiAccountWithLinksResponse>> ListAsync(string project, string[] workspaces, AuthApiAccountType[] accountTypes, int begin, int count, string? search = null)
    {
        // An empty type filter can match nothing, so it returns an empty success without looking
        // up the project. That response carries no total or paging values.
        if(!accountTypes.Any())
        {
            return ApiResponseFactory.CreatePagedListResponse<ApiAccountWithLinksResponse>(ResponseErrorCode.Success, Enumerable.Empty<ApiAccountWithLinksResponse>());
        }

        var projectEntity = await _projectRepository.GetProjectByNameAsync(project);

        if(projectEntity != null)
        {
            var accountsEntities = await _accountRepository.GetAllAccountsWithLinksAsync(projectEntity.Id, accountTypes, workspaces);
            
            if(search.IsValidStr())
            {
                // string.Contains(string) is ordinal and case-sensitive, so the search text must
                // match the composite id's case exactly.
                accountsEntities = accountsEntities.Any() ? accountsEntities.Where(account => account.GetCompositeId().Contains(search!)) : accountsEntities;
            }

            // Counted before Skip/Take so the response reports the full filtered size, not the
            // page size.
            int total = accountsEntities.Count();
            accountsEntities = accountsEntities.Skip(begin).Take(count);

            var accountsResponse = _mapper.MapManyFromModels<ApiAccountWithLinksResponse, AccountWithLinksEntity>(accountsEntities);               
            return ApiResponseFactory.CreatePagedListResponse<ApiAccountWithLinksResponse>(ResponseErrorCode.Success, accountsResponse, total, begin, count);
        }
        else
        {
            // An unknown project is reported as ValidationError here, whereas the single-account
            // lookups report NotFound.
            return ApiResponseFactory.CreatePagedListResponse<ApiAccountWithLinksResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));
        }
    }

    /// <summary>
    /// The ternary in the condition reduces to a null check: the branch runs exactly when the
    /// repository found the account.
    /// </summary>
    public async Task<IApiResponse<ApiCompleteAccountResponse>> GetCompleteAccountAsync(string accountId)
    {
        var accountEntity = await _accountRepository.GetAccountByIdAsync(accountId);

        if((accountEntity == null ? ResponseErrorCode.NotFound : ResponseErrorCode.Success).IsSuccess() && accountEntity != null)
        {
            // Can throw ApiFailedException instead of returning a response when the account has no
            // permission record.
            return await GetCompleteAccountResponseAsync(accountEntity);
        }
        else
        {
            return ApiResponseFactory.Create<ApiCompleteAccountResponse>(ResponseErrorCode.NotFound, T("ApiAccountService.AccountNotFound"));
        }
    }

    /// <summary>
    /// Resolves the project by name first, so the pseudo is matched only inside that project's id.
    /// A missing project and a missing account both give NotFound, with different messages.
    /// </summary>
    public async Task<IApiResponse<ApiCompleteAccountResponse>> GetAccountByPseudoAsync(string project, string pseudo)
    {
        var projectEntity = await _projectRepository.GetProjectByNameAsync(project);

        if(projectEntity != null)
        {
            var accountEntity = await _accountRepository.GetAccountByPseudoAsync(projectEntity.Id, pseudo);

            if((accountEntity == null ? ResponseErrorCode.NotFound : ResponseErrorCode.Success).IsSuccess() && accountEntity != null)
            {
                return await GetCompleteAccountResponseAsync(accountEntity);
            }
            else
            {
                return ApiResponseFactory.Create<ApiCompleteAccountResponse>(ResponseErrorCode.NotFound, T("ApiAccountService.AccountNotFound"));
            }
        }
        else
        {
            return ApiResponseFactory.Create<ApiCompleteAccountResponse>(ResponseErrorCode.NotFound, T("ApiAccountService.ProjectNotFound"));
        }

    }

    /// <summary>
    /// No project or email validation happens here. An email with no linked projects maps to an
    /// empty sequence.
    /// </summary>
    public async Task<IEnumerable<ApiProjectLinkResponse>> GetLinkedProjectsByEmailAsync(string email)
    {
        var projectEntities = await _projectRepository.GetProjectsByAccountEmailAsync(email);
        return _mapper.MapManyFromModels<ApiProjectLinkResponse, ProjectWithAccountTypeEntity>(projectEntities);
    }

    /// <summary>
    /// The key itself is used as the pseudo, and the project id is passed as null rather than a
    /// project-scoped id.
    /// </summary>
    public async Task<IApiResponse<ApiCompleteAccountResponse>> GetApiKeyDetailsAsync(string apiKey)
    {
        var accountEntity = await _accountRepository.GetAccountByPseudoAsync(null, apiKey);

        if((accountEntity == null ? ResponseErrorCode.NotFound : ResponseErrorCode.Success).IsSuccess() && accountEntity != null)
        {
            return await GetCompleteAccountResponseAsync(accountEntity);
        }
        else
        {
            return ApiResponseFactory.Create<ApiCompleteAccountResponse>(ResponseErrorCode.NotFound, T("ApiAccountService.ApiKeyNotFound"));
        }

    }

    /// <summary>
    /// Same in-memory paging as ListAsync, restricted to the ApiKey account type and with no search
    /// step. The total is taken before Skip/Take.
    /// </summary>
    public async Task<IApiPagedListResponse<ApiAccountResponse>> ListApiKeysWithDetailsAsync(string project, string[] workspaces, int begin, int count)
    {
        var projectEntity = await _projectRepository.GetProjectByNameAsync(project);

        if(projectEntity != null)
        {
            var accountsEntities    = await _accountRepository.GetAllAccountsWithLinksAsync(projectEntity.Id, new [] { AuthApiAccountType.ApiKey }, workspaces);
            int total               = accountsEntities.Count();
            accountsEntities        = accountsEntities.Skip(begin).Take(count);

            var accountsResponse    = _mapper.MapManyFromModels<ApiAccountResponse, AccountEntity> (accountsEntities);
            return ApiResponseFactory.CreatePagedListResponse<ApiAccountResponse>(ResponseErrorCode.Success, accountsResponse, total, begin, count);
        }
        else
        {
            return ApiResponseFactory.CreatePagedListResponse<ApiAccountResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));
        }

    }

    /// <exception cref="ArgumentNullException" />
    /// <exception cref="ApiFailedException" />
    public async Task<IApiResponse<ApiCompleteAccountResponse>> CreateAccountAsync(string project, AuthApiAccountType accountType, ApiCreateAccountWithLinkRequest request, AuthOperationConstraints? setterConstraints = null)
    {
        // Runs in order: constraints, creation with default permissions, re-read, optional
        // password, optional workspace links, final re-read. Each step returns its failure at once
        // and leaves earlier steps in place. For example, a failed workspace link leaves the
        // account and its password stored.
        var constraintsCheckResult = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult.AsResponse<ApiCompleteAccountResponse>();
        }

        // The Root type is accepted only for the configured default account's pseudo, and an
        // inactive project is rejected there.
        var createResult                        = await DoCreateAccountAsync(project, accountType, request);

        if(!createResult.IsApiSuccess)
        {
            return createResult.AsResponse<ApiCompleteAccountResponse>();
        }

        // DoCreateAccountAsync returns only a message, so the account id needed by the later steps
        // comes from reading the new account back by its pseudo.
        IApiResponse<ApiCompleteAccountResponse> getAccountResult    = await GetAccountByPseudoAsync(project, request.GetPseudo());

        if(!getAccountResult.IsApiSuccess)
        {
            return getAccountResult;
        }

        if(request.Password.IsValidStr())
        {
            // Null constraints are passed because the caller's constraints were already checked
            // above. The password is trimmed inside SetAccountCredentialsAsync.
            var credentialResult                = await SetAccountCredentialsAsync(getAccountResult.Response!.AccountId, request.Password!, null);

            if(!credentialResult.IsApiSuccess)
            {
                return credentialResult.AsResponse<ApiCompleteAccountResponse>();
            }
        }

        if(request.Workspaces.Any())
        {
            foreach(var workspace in request.Workspaces)
            {
                // Linking by name returns Success for a workspace already linked, so repeated
                // names in the request do not fail.
                var addWorkspaceLinkResult          = await AddWorkspaceLinkAsync(getAccountResult.Response!.AccountId, project, workspace);
            
                if(!addWorkspaceLinkResult.IsApiSuccess)
                {
                    return addWorkspaceLinkResult.AsResponse<ApiCompleteAccountResponse>();
                }
            }

            // Re-read so the returned view includes the links just added. Without links, the first
            // read is returned unchanged.
            getAccountResult                        = await GetAccountByPseudoAsync(project, request.GetPseudo());
        }
        return getAccountResult;
    }

    /// <exception cref="ArgumentNullException" />
    /// <exception cref="ApiFailedException" />
    public async Task<IApiResponse<ApiCompleteAccountResponse>> CreateAccountAsync(string project, AuthApiAccountType accountType, ApiCreateAccountWithLinkIdRequest request, AuthOperationConstraints? setterConstraints = null)
    {
        // Same flow as the name-based overload, but workspaces are given by id. The id overload of
        // AddWorkspaceLinkAsync also checks that each workspace belongs to the account's project.
        var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult.AsResponse<ApiCompleteAccountResponse>();
        }

        var createResult                        = await DoCreateAccountAsync(project, accountType, request);

        if(!createResult.IsApiSuccess)
        {
            return createResult.AsResponse<ApiCompleteAccountResponse>();
        }

        IApiResponse<ApiCompleteAccountResponse> getAccountResult    = await GetAccountByPseudoAsync(project, request.GetPseudo());

        if(!getAccountResult.IsApiSuccess)
        {
            return getAccountResult;
        }

        if(request.Password.IsValidStr())
        {
            var credentialResult                = await SetAccountCredentialsAsync(getAccountResult.Response!.AccountId, request.Password!, null);

            if(!credentialResult.IsApiSuccess)
            {
                return credentialResult.AsResponse<ApiCompleteAccountResponse>();
            }
        }

        if(request.WorkspacesIds.Any())
        {
            foreach(var workspaceId in request.WorkspacesIds)
            {
                var addWorkspaceLinkResult          = await AddWorkspaceLinkAsync(getAccountResult.Response!.AccountId, workspaceId);
            
                if(!addWorkspaceLinkResult.IsApiSuccess)
                {
                    return addWorkspaceLinkResult.AsResponse<ApiCompleteAccountResponse>();
                }
            }

            // Re-read so the response lists the newly linked workspaces.
            getAccountResult            = await GetAccountByPseudoAsync(project, request.GetPseudo());
        }
        return getAccountResult;
    }

    /// <summary>
    /// The key is generated here and also serves as the lookup value, since the created account is
    /// read back through GetApiKeyDetailsAsync with that same key.
    /// </summary>
    public async Task<IApiResponse<ApiCompleteAccountResponse>> CreateApiKeyAsync(string project, string[]? workspaces, ApiApiKeyRequest request, AuthOperationConstraints? setterConstraints)
    {
        var constraintsCheckResult  = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult.AsResponse<ApiCompleteAccountResponse>();
        }

        string apiKey   = TokenGenerator.GenerateApiKeyToken();

        // Creation goes through the same conflict check and default-permission assignment as user
        // accounts.
        var createResult    = await DoCreateApiKeyAsync(project, apiKey, request.Alias);

        if(!createResult.IsApiSuccess)
        {
            return createResult.AsResponse<ApiCompleteAccountResponse>();
        }
        
        IApiResponse<ApiCompleteAccountResponse> getAccountResult   = await GetApiKeyDetailsAsync(apiKey);

        // Checks for a missing payload rather than the error code, and returns the lookup result
        // as it stands when no account came back.
        if(getAccountResult.Response == null)
        {
            return getAccountResult;
        }

        // A null or empty workspace array skips linking and the second read.
        if(workspaces?.Any() == true)
        {
            foreach(var workspace in workspaces)
            {
                var addWorkspaceLinkResult          = await AddWorkspaceLinkAsync(getAccountResult.Response!.AccountId, project, workspace);
            
                if(!addWorkspaceLinkResult.IsApiSuccess)
                {
                    return addWorkspaceLinkResult.AsResponse<ApiCompleteAccountResponse>();
                }
            }

            getAccountResult = await GetApiKeyDetailsAsync(apiKey);
        }

        return getAccountResult;
    }

    /// <summary>
    /// The key is resolved before constraints are checked, so an unknown key returns NotFound
    /// without evaluating the setter. The entity is then re-read by id, because the lookup returns
    /// a response object rather than a persisted entity.
    /// </summary>
    public async Task<IApiResponseMessage> UpdateApiKeyAsync(string project, ApiUpdateApiKeyRequest request, AuthOperationConstraints? setterConstraints = null)
    {
        var getAccountResult   = await GetApiKeyDetailsAsync(request.ApiKey);
        if(!getAccountResult.IsApiSuccess)
        {
            return getAccountResult;
        }

        var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));
        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult;
        }

        var entity  = await _accountRepository.GetAccountByIdAsync(getAccountResult.Response!.AccountId);
        if(entity != null)
        {
            // Only the alias and UpdatedAt change; a null alias is stored as given.
            entity.AliasName = request.Alias;
            entity.UpdatedAt = DateTime.UtcNow;

            bool result = await _accountRepository.UpdateAccountAsync(entity) > 0;

            if(result)
            {
                InvalidateAuthInfoCacheForAccount(entity.Id);
            }

            // Zero affected rows are reported as ValidationError with no message.
            return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
        }
        else
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.AccountNotFound"));
        }

    }

    /// <summary>
    /// The hash input is the account id, a dash and the trimmed password, salted per credential.
    /// For example, account "a1" with password " pw " hashes "a1-pw". A password matching an active
    /// credential succeeds without any change. A match on an inactive one is refused, so earlier
    /// passwords cannot be set again. Otherwise a new active credential is stored and every earlier
    /// one is deactivated.
    /// </summary>
    public async Task<IApiResponseMessage> SetAccountCredentialsAsync(string accountId, string password, AuthOperationConstraints? setterConstraints)
    {
        password                            = password.Trim();

        var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult;
        }

        // Materialised once so the same list serves both the reuse check and the later
        // deactivation. The new credential is not in it, so it stays active.
        var credentialsEntities             = (await _credentialRepository.GetAllCredentialsAsync(accountId)).ToList();
        // First check if password already exist
        foreach(var credEntity in credentialsEntities)
        {
            // Each stored credential has its own salt, so the candidate must be rehashed with
            // every salt in turn; a single hash cannot be compared against all rows.
            string hashed   = TokensUtil.Hash(accountId + "-" + password, credEntity.Salt);

            if(credEntity.Password == hashed)
            {
                if(credEntity.IsActive)
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.Success);
                }
                else
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.UnprocessableEntity, T("ApiAccountService.PasswordDeactivatedChooseAnotherOne"));
                }
            }
        }

        // A fresh salt for each new credential, so the same password set on two accounts, or
        // twice, yields different stored hashes.
        string salt     = TokensUtil.GenerateSalt(16);
        string newPasswordHash = TokensUtil.Hash(accountId + "-" + password, salt);

        var credentialEntity                    = new CredentialEntity
        {
            Id              = Guid.NewGuid().ToString(),
            AccountId       = accountId,
            IsActive        = true,
            Password        = newPasswordHash,
            Salt            = salt,
            CreatedAt       = DateTime.Now,
            UpdatedAt       = DateTime.Now
        };

        // The new credential is inserted before the old ones are deactivated. If a deactivation
        // then fails, the error is returned with the new credential stored and the remaining old
        // ones still active.
        if (await _credentialRepository.CreateCredentialAsync(credentialEntity) > 0)
        {
            foreach (var item in credentialsEntities)
            {
                item.IsActive = false;

                if(await _credentialRepository.UpdateCredentialAsync(item) <= 0)
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.FailedToUpdateOldCreds"));
                }
            }

            return ApiResponseFactory.Create(ResponseErrorCode.Success);
        }
        else
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.FailedToSetNewCreds"));
        }
    }

    /// <summary>
    /// The first stored hash that matches decides the outcome: active gives Success, inactive gives
    /// InvalidCredentials. The same trim and hash scheme as SetAccountCredentialsAsync is used, so
    /// a password set there with surrounding spaces still matches here.
    /// </summary>
    public async Task<IApiResponseMessage> CheckAccountCredentialsAsync(string accountId, string password)
    {
        password                    = password.Trim();

        var credentialsEntities     = await _credentialRepository.GetAllCredentialsAsync(accountId);
        foreach(var credEntity in credentialsEntities)
        {
            string hashed   = TokensUtil.Hash(accountId + "-" + password, credEntity.Salt);

            if(credEntity.Password == hashed)
            {
                if(credEntity.IsActive)
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.Success);
                }
                else
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.InvalidCredentials, T("ApiAccountService.PasswordDeactivated"));
                }
            }
        }

        // Temporary credentials are checked only after permanent ones.
        if (ApiAuthActivatedFeatures.IsFeatureActivated(AuthFeatures.TemporaryCredentials))
        {
            // Temporary credentials have no active flag. Only their expiry is checked, and a null
            // ExpiresAt never expires.
            var tempCreds = await _temporaryCredentialRepository.GetAllByAccountIdAsync(accountId);
            foreach (var tempCred in tempCreds)
            {
                string tempHashed = TokensUtil.Hash(accountId + "-" + password, tempCred.Salt);
                if (tempCred.Password == tempHashed)
                {
                    // Compared in UTC. For example, an ExpiresAt of 10:00 checked at 10:01 UTC
                    // fails as expired.
                    if (tempCred.ExpiresAt.HasValue && tempCred.ExpiresAt.Value < DateTime.UtcNow)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.InvalidCredentials, T("ApiAccountService.TemporaryCredentialExpired"));
                    }
                    return ApiResponseFactory.Create(ResponseErrorCode.Success);
                }
            }
        }

        // Reached when no permanent or temporary hash matched, or the feature is off and no
        // permanent one matched.
        return ApiResponseFactory.Create(ResponseErrorCode.InvalidCredentials, T("ApiAccountService.InvalidCredentials"));
    }

    /// <summary>
    /// Steps run in order: persist the flag, revoke tokens on deactivation, invalidate caches,
    /// notify handlers. Setting the state it already has still writes and invalidates, but no
    /// handler is called. A handler that throws propagates out after the change is already stored.
    /// </summary>
    public async Task<IApiResponseMessage> SetAccountActivationStateAsync(string accountId, bool isActive, AuthOperationConstraints? setterConstraints)
    {
        var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult;
        }

        var entity = await _accountRepository.GetAccountByIdAsync(accountId);

        if(entity == null)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.AccountNotFound"));
        }

        // Taken before the flag is overwritten; afterwards the entity would always equal the
        // requested state.
        bool stateChanged       = entity.IsActive != isActive;

        entity.IsActive         = isActive;

        int count               = await _accountRepository.UpdateAccountAsync(entity);
        bool result             = count > 0;

        // The token deletion's row count is not checked, so an account with no tokens still
        // succeeds.
        if(result && !isActive)
        {
            // Invalidate all the active access tokens in order to 
            // prevent the API key from authorizing when the its account state is set to false.
            await _accessTokenRepository.DeleteAccessTokenByAccountIdAsync(accountId);
        }

        if(result)
        {
            InvalidateAuthInfoCacheForAccount(accountId);
        }

        // Only fire when the state actually flips and persisted.
        if(result && stateChanged)
        {
            // Built from the updated entity, so it carries the account's current project and type.
            var context = CreateLifecycleContext(entity);
            foreach(var handler in LifecycleHandlers)
            {
                await handler.OnAccountActivationStateChangedAsync(context, isActive);
            }
        }

        return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
    }

    /// <summary>
    /// Deletes dependent rows in order: workspace links, access tokens, permissions, credentials,
    /// temporary credentials, and finally the account. Each step runs only if the previous one
    /// succeeded, and the method stops at the first failure, keeping what was already deleted. A
    /// missing account still runs every delete and can return Success, but no handler is notified
    /// because there is no snapshot.
    /// </summary>
    public async Task<IApiResponseMessage> DeleteAccountAsync(string accountId, AuthOperationConstraints? setterConstraints)
    {
        var constraintsCheckResult  = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult;
        }

        // Snapshot the account before any deletions land in order to fan
        // ApiAccountLifecycleContext out to deletion handlers — after the
        // repository cascade has run, the account is no longer retrievable.
        var entity = await _accountRepository.GetAccountByIdAsync(accountId);

        // Any link delete that affects zero rows makes this fail and stops the whole deletion
        // before tokens are touched.
        bool result               = (await DoRemoveWorkspaceLinkAsync(accountId)).ErrorCode is ResponseErrorCode.Success;

        if(result)
        {
            // ">= 0" accepts zero rows, so an account with no tokens, permissions or credentials
            // passes these steps.
            result = await _accessTokenRepository.DeleteAccessTokenByAccountIdAsync(accountId) >= 0;
        }

        if(result)
        {
            result = await _permissionRepository.DeletePermissionByAccountIdAsync(accountId) >= 0;
        }

        if(result)
        {
            result = await _credentialRepository.DeleteCredentialByAccountIdAsync(accountId) >= 0;
        }

        if(result)
        {
            result = await _temporaryCredentialRepository.DeleteByAccountIdAsync(accountId) >= 0;
        }

        if(result)
        {
            result = await _accountRepository.DeleteAccountAsync(accountId) >= 0;
        }

        if(result)
        {
            // Runs after the account row is gone, so cached auth info for a deleted account is not
            // served again.
            InvalidateAuthInfoCacheForAccount(accountId);
        }
        
        // Surface the account-deleted lifecycle event only when the deletion succeeded
        // end-to-end and we have the pre-delete snapshot.
        if(result && entity != null)
        {
            var context = CreateLifecycleContext(entity);
            foreach(var handler in LifecycleHandlers)
            {
                await handler.OnAccountDeletedAsync(context);
            }
        }

        return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
    }

    /// <summary>
    /// IsApiKey comes from whether the entity holds an API key, not from its account type.
    /// OccurredAt is the UTC time the context is built, not the time of the stored change.
    /// </summary>
    private static ApiAccountLifecycleContext CreateLifecycleContext(AccountEntity entity) => new()
    {
        AccountId   = entity.Id,
        ProjectName = entity.ProjectName,
        AccountType = entity.AccountType,
        IsApiKey    = entity.ApiKey != null,
        OccurredAt  = DateTime.UtcNow
    };

    /// <summary>
    /// Username, email and phone are all overwritten from the request, including with null. The
    /// email is normalised before it is compared and stored, and it is validated only when it
    /// differs from the stored value.
    /// </summary>
    public async Task<IApiResponseMessage> UpdateAccountAsync(string accountId, ApiAccountRequest request, AuthOperationConstraints? setterConstraints)
    {
        var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult;
        }

        var entity = await _accountRepository.GetAccountByIdAsync(accountId);

        if(entity == null)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.AccountNotFound"));
        }

        // Validate the email format only when the email changes.
        string email = request.Email?.Trim().ToLowerInvariant()!;
        if(!string.Equals(email, entity.Email, StringComparison.Ordinal))
        {
            var emailValidation = await ValidateAccountEmailAsync(entity.ProjectName, email);
            if(!emailValidation.IsApiSuccess)
            {
                return emailValidation;
            }
        }

        entity.Username     = request.Username;
        entity.Email        = email;
        entity.PhoneNumber  = request.Phone;
        entity.UpdatedAt    = DateTime.UtcNow;

        // UpdatedAt is set just before the write, so it records this update even when nothing else
        // differs.
        bool result = await _accountRepository.UpdateAccountAsync(entity) > 0;

        if(result)
        {
            InvalidateAuthInfoCacheForAccount(accountId);
        }

        return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
    }

    // ──────────────────────────────────────────────
    // Temporary Credentials
    // ──────────────────────────────────────────────

    public async Task<IApiResponse<ApiTemporaryCredentialResponse>> CreateTemporaryCredentialAsync(string accountId, ApiCreateTemporaryCredentialRequest request)
    {
        // Neither setter constraints nor the account's existence are checked here. The hash scheme
        // matches the permanent credentials, which lets CheckAccountCredentialsAsync verify both
        // the same way.
        string password     = request.Password.Trim();
        string salt         = TokensUtil.GenerateSalt(16);
        string hashed       = TokensUtil.Hash(accountId + "-" + password, salt);

        var entity = new TemporaryCredentialEntity
        {
            Id          = Guid.NewGuid().ToString(),
            AccountId   = accountId,
            Label       = request.Label,
            Password    = hashed,
            Salt        = salt,
            ExpiresAt   = request.ExpiresAt,
            CreatedAt   = DateTime.UtcNow,
            UpdatedAt   = DateTime.UtcNow
        };

        // Zero rows reuse the message used for permanent credentials.
        int created = await _temporaryCredentialRepository.CreateAsync(entity);

        if(created <= 0)
        {
            return ApiResponseFactory.Create<ApiTemporaryCredentialResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.FailedToSetNewCreds"));
        }

        // The response omits the hash and salt; the password is not returned and can't be
        // recovered from what is stored.
        var response = new ApiTemporaryCredentialResponse
        {
            Id          = entity.Id,
            Label       = entity.Label,
            ExpiresAt   = entity.ExpiresAt,
            CreatedAt   = entity.CreatedAt
        };

        return ApiResponseFactory.Create(ResponseErrorCode.Success, response);
    }

    /// <summary>
    /// Returns every temporary credential of the account, expired ones included, and never exposes
    /// hashes or salts.
    /// </summary>
    public async Task<IApiListResponse<ApiTemporaryCredentialResponse>> ListTemporaryCredentialsAsync(string accountId)
    {
        var entities    = await _temporaryCredentialRepository.GetAllByAccountIdAsync(accountId);
        var responses   = entities.Select(e => new ApiTemporaryCredentialResponse
        {
            Id          = e.Id,
            Label       = e.Label,
            ExpiresAt   = e.ExpiresAt,
            CreatedAt   = e.CreatedAt
        });

        return ApiResponseFactory.CreateListResponse(ResponseErrorCode.Success, responses);
    }

    public async Task<IApiResponseMessage> RevokeTemporaryCredentialAsync(string accountId, string credentialId)
    {
        // Looked up by id alone; ownership is checked next.
        var entity = await _temporaryCredentialRepository.GetByIdAsync(credentialId);

        // A credential of another account is reported exactly like a missing one, so it cannot be
        // revoked through the wrong account id.
        if(entity == null || entity.AccountId != accountId)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.NotFound, T("ApiAccountService.TemporaryCredentialNotFound"));
        }

        // Zero deleted rows is ValidationError, not NotFound.
        int count = await _temporaryCredentialRepository.DeleteByIdAsync(entity.Id);
        return ApiResponseFactory.Create(count > 0 ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
    }

    /// <summary>
    /// Cache invalidation paths:
    ///
    /// Path1 -> account metadata update:           InvalidateAuthInfoCacheForAccount(accountId)
    /// Path2 -> workspaces removed:                InvalidateAuthInfoCacheForAccount(accountId)
    /// Path2 -> workspaces added:                  InvalidateAuthInfoCacheForAccount(accountId)
    /// Path3 -> permissions updated:               InvalidateAuthInfoCacheForAccount(permissionsEntity.AccountId)
    /// Path4 -> account deleted:                   InvalidateAuthInfoCacheForAccount(accountId)
    /// Path5 -> account activation state updated:  InvalidateAuthInfoCacheForAccount(accountId)
    /// Path6 -> project deleted:                   Handled in ApiProjectService.DeleteProjectAsync
    /// </summary>
    public void InvalidateAuthInfoCacheForAccount(string accountId) 
    {
        // Predicate removal drops every entry whose cached value belongs to the account, whatever
        // key it was stored under.
        _metaDataCache.Remove(x => x.AccountId == accountId);
        _authInfoMemoryCache.Remove(x => x.AccountId == accountId);
    }

    /// <summary>
    /// For each permission name, the mask is the union of scope letters of every scanned action
    /// requiring it, written in CRUD order. For example, actions with scopes "RC" and "U" on the
    /// same name give "CRU". Letters outside CRUD are dropped. Names no action requires fall back
    /// to the grant string in the permission map for the project and account type, or to "" when
    /// none exists.
    /// </summary>
    private Dictionary<string, string> BuildPermissionMask(
        Dictionary<string, string> permissions,
        string projectName,
        AuthApiAccountType accountType)
    {
        // Build a set of declared scopes per permission name from registered API actions
        var declaredScope = new Dictionary<string, HashSet<char>>(StringComparer.Ordinal);
        // Actions are scanned on every call, so the mask follows the currently registered actions
        // rather than a cached result.
        foreach (var a in PermissionMapGenerator.ScanActions())
            foreach (var p in a.RequiredPermissions)
            {
                // The tuple assignment creates the set and keeps it in both the dictionary and the
                // local, so the loop below fills the stored set.
                if (!declaredScope.TryGetValue(p, out var s))
                    declaredScope[p] = s = [];
                foreach (var ch in a.ActionScope) s.Add(ch);
            }

        // Look up grants from the permission map
        AuthConfigurator.GetPermissionMap(projectName).TryGetValue(accountType, out var grants);

        var mask = new Dictionary<string, string>();
        foreach (var key in permissions.Keys)
        {
            // A declared scope takes precedence; the configured grant is consulted only for names
            // that no action requires.
            if (declaredScope.TryGetValue(key, out var scopes))
                mask[key] = new string("CRUD".Where(scopes.Contains).ToArray());
            else
                mask[key] = grants != null && grants.TryGetValue(key, out var g) ? g : "";
        }

        // Holds one entry for each permission key passed in, never more or fewer.
        return mask;
    }

    /// <summary>
    /// Cache invalidation paths:
    ///
    /// Path6 -> project deleted:                   Handled in ApiProjectService.DeleteProjectAsync
    /// </summary>
    public void InvalidateAuthInfoCacheForProject(string projectId) 
    {
        // Same predicate purge as the account variant, matched on the project id.
        _metaDataCache.Remove(x => x.ProjectId == projectId);
        _authInfoMemoryCache.Remove(x => x.ProjectId == projectId);
    }

    /// <summary>
    /// Idempotent: an existing link with the same workspace name, compared case-insensitively,
    /// returns Success without creating another. The name check runs over all the account's links
    /// before the workspace is looked up in the project.
    /// </summary>
    public async Task<IApiResponseMessage> AddWorkspaceLinkAsync(string accountId, string project, string workspace)
    {
        var projectEntity   = await _projectRepository.GetProjectByNameAsync(project);

        if(projectEntity != null)
        {
            var links = await _workspaceLinkRepository.GetWorkspaceLinksByAccountIdAsync(new [] { accountId });
            // Returns before the workspace lookup, so an already-linked name succeeds even if that
            // workspace could no longer be found by name.
            if(links.Any(l => l.WorkspaceName.Equals(workspace, StringComparison.OrdinalIgnoreCase)))
            {
                return ApiResponseFactory.Create(ResponseErrorCode.Success);
            }
                
            var workspaceEntity = await _workspaceRepository.GetWorkspaceByNameAsync(projectEntity.Id, workspace);

            if(workspaceEntity != null)
            {
                var linkEntity      = new WorkspaceLinkEntity
                {
                    Id          = Guid.NewGuid().ToString(),
                    AccountId   = accountId,
                    WorkspaceId = workspaceEntity.Id,
                    CreatedAt   = DateTime.Now,
                    UpdatedAt   = DateTime.Now
                };

                // Caches are invalidated only when a row was written, so a failed insert leaves
                // cached auth info as it was.
                bool result                 = await _workspaceLinkRepository.CreateWorkspaceLinkAsync(linkEntity) > 0;
                
                if(result)
                {
                    InvalidateAuthInfoCacheForAccount(accountId);
                }
                
                return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
            }
            else
            {
                // Created as a typed response but returned through the message interface, so
                // callers see only the code and message.
                return ApiResponseFactory.Create<ApiAccountResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.WorkspaceNotFound"));
            }
        }
        else
        {
            return ApiResponseFactory.Create<ApiAccountResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));   
        }
    }

    /// <summary>
    /// A missing workspace, a missing account and a workspace of another project all return the
    /// same WorkspaceNotFound result.
    /// </summary>
    public async Task<IApiResponseMessage> AddWorkspaceLinkAsync(string accountId, string workspaceId)
    {         
        // The workspace must exist and belong to the account's project.
        var workspaceEntity = await _workspaceRepository.GetWorkspaceByIdAsync(workspaceId);
        var accountEntity   = await _accountRepository.GetAccountByIdAsync(accountId);
        if(workspaceEntity == null || accountEntity == null || workspaceEntity.ProjectId != accountEntity.ProjectId)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.WorkspaceNotFound"));
        }

        var links = await _workspaceLinkRepository.GetWorkspaceLinksByAccountIdAsync(new [] { accountId });
        // The duplicate check compares ids ignoring case, so ids differing only in letter case
        // count as the same link.
        if(links.Any(l => l.WorkspaceId.Equals(workspaceId, StringComparison.OrdinalIgnoreCase)))
        {
            return ApiResponseFactory.Create(ResponseErrorCode.Success);
        }
            
        var linkEntity      = new WorkspaceLinkEntity
        {
            Id          = Guid.NewGuid().ToString(),
            AccountId   = accountId,
            WorkspaceId = workspaceId,
            CreatedAt   = DateTime.Now,
            UpdatedAt   = DateTime.Now
        };

        bool result                 = await _workspaceLinkRepository.CreateWorkspaceLinkAsync(linkEntity) > 0;
        
        if(result)
        {
            InvalidateAuthInfoCacheForAccount(accountId);
        }
        return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);        
    }

    /// <summary>
    /// Idempotent: when the account has no link to the workspace, the result is Success. A missing
    /// project or workspace is still a ValidationError.
    /// </summary>
    public async Task<IApiResponseMessage> RemoveWorkspaceLinkAsync(string accountId, string project, string workspace)
    {
        var projectEntity   = await _projectRepository.GetProjectByNameAsync(project);
        
        if(projectEntity != null)
        {
            var workspaceEntity = await _workspaceRepository.GetWorkspaceByNameAsync(projectEntity.Id, workspace);
        
            if(workspaceEntity != null)
            {
                var links                   = await _workspaceLinkRepository.GetWorkspaceLinksByAccountIdAsync(new [] { accountId });
                // Matches on the resolved workspace id with exact string equality.
                var linkEntity              = links.FirstOrDefault(l => l.WorkspaceId == workspaceEntity.Id);
                if(linkEntity != null)
                {
                    bool result                     = await _workspaceLinkRepository.DeleteWorkspaceLinkAsync(linkEntity.Id) > 0;
                
                    if(result)
                    {
                        InvalidateAuthInfoCacheForAccount(accountId);
                    }
                        
                    return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
                }
                else return ApiResponseFactory.Create(ResponseErrorCode.Success);
            }
            else
            {
                return ApiResponseFactory.Create<ApiAccountResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.WorkspaceNotFound"));
            }
        }
        else
        {
            return ApiResponseFactory.Create<ApiAccountResponse>(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));   
        }
    }

    /// <summary>
    /// No project or workspace check is done, so an unknown workspace id simply finds no link and
    /// returns Success.
    /// </summary>
    public async Task<IApiResponseMessage> RemoveWorkspaceLinkAsync(string accountId, string workspaceId)
    {
        var links                   = await _workspaceLinkRepository.GetWorkspaceLinksByAccountIdAsync(new [] { accountId });
        var linkEntity              = links.FirstOrDefault(l => l.WorkspaceId == workspaceId);
        
        if(linkEntity != null)
        {
            bool result                     = await _workspaceLinkRepository.DeleteWorkspaceLinkAsync(linkEntity.Id) > 0;
        
            if(result)
            {
                InvalidateAuthInfoCacheForAccount(accountId);
            }
                
            return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
        }
        else return ApiResponseFactory.Create(ResponseErrorCode.Success);
    }

    /// <summary>
    /// Runs in order: project, account within the project, permission record, constraints, then
    /// enrichment and the mask. The not-found results and the ApiFailedException for a missing
    /// permission record can therefore happen before any setter constraint is evaluated.
    /// </summary>
    public async Task<IApiResponse<ApiPermissionResponse>> GetAccountPermissionsAsync(string accountId, string project, AuthOperationConstraints? setterConstraints = null)
    {
        var projectEntity   = await _projectRepository.GetProjectByNameAsync(project);

        if(projectEntity != null)
        {
            var targetAccount       = await _accountRepository.GetAccountByIdWithLinkAsync(accountId);
            // An account of another project is not found in this one.
            if(targetAccount != null && targetAccount.ProjectId == projectEntity.Id)
            {
                var permissionEntity    = await _permissionRepository.GetPermissionByAccountIdAsync(targetAccount.Id);
                if(permissionEntity == null)
                {
                    // Throws rather than returning a response, so callers must handle the
                    // exception.
                    throw new ApiFailedException(TF("ApiAccountService.InvalidPermissionSetupForAccount", targetAccount.Id));
                }

                var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

                if(!constraintsCheckResult.IsApiSuccess)
                {
                    return constraintsCheckResult.AsResponse<ApiPermissionResponse>();
                }

                // Enriches the stored content with empty input, giving the account's complete
                // effective permissions rather than the raw stored JSON.
                var permissions         = AuthConfigurator.EnrichPermissionContent(permissionEntity.Content, string.Empty, projectEntity.Name, targetAccount.AccountType.AsTyped<AuthApiAccountType>());

                var permissionResponse  = new ApiPermissionResponse()
                {
                    AccountId     = accountId,
                    ProjectId     = projectEntity.Id,
                    Permissions   = permissions,
                    PermissionMask = BuildPermissionMask(permissions, projectEntity.Name, targetAccount.AccountType.AsTyped<AuthApiAccountType>())
                };

                return ApiResponseFactory.Create(ResponseErrorCode.Success, permissionResponse);
            }
            else
            {
                return ApiResponseFactory.Create<ApiPermissionResponse>(ResponseErrorCode.NotFound, T("ApiAccountService.AccountNotFound"));
            }
        }
        else
        {
            return ApiResponseFactory.Create<ApiPermissionResponse>(ResponseErrorCode.NotFound, T("ApiAccountService.ProjectNotFound"));  
        }
    }

    /// <summary>
    /// Serialises the input object to JSON and validates it as partial content for the target's
    /// project and type. It then merges it into the stored content and creates or updates the
    /// permission record.
    /// </summary>
    public async Task<IApiResponseMessage> SetPermissionsAsync(string targetAccountId, object inputPermissions, AuthOperationConstraints? setterConstraints)
    {
        var targetAccount   = await _accountRepository.GetAccountByIdWithLinkAsync(targetAccountId);
        
        if(targetAccount == null)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidTargetAccountId", targetAccountId));
        }

        // Validation and merging work on JSON text, so any serialisable object can be passed.
        string inputPermissionsContent      = JsonSerializer.Serialize(inputPermissions);
        
        var isPartialContentValid           = AuthConfigurator.IsValidPermissionPartialContent(inputPermissionsContent, targetAccount.ProjectName, targetAccount.AccountType.AsTyped<AuthApiAccountType>());
        
        // The tuple's first item is the validity flag and its second the message, which is placed
        // into the SetterError text.
        if(isPartialContentValid.Item1)
        {
            // Loaded before the constraints are checked, but not used until the check has passed.
            var targetPermissionsEntity         = await _permissionRepository.GetPermissionByAccountIdAsync(targetAccountId);

            var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

            if(!constraintsCheckResult.IsApiSuccess)
            {
                return constraintsCheckResult;
            }

            // With no stored record, the input is merged onto empty content, which is how
            // DoCreateAccountAsync writes default permissions for a new account.
            inputPermissions                    = AuthConfigurator.EnrichPermissionContent(targetPermissionsEntity == null ? string.Empty : targetPermissionsEntity.Content, inputPermissionsContent, targetAccount.ProjectName, targetAccount.AccountType.AsTyped<AuthApiAccountType>());
            inputPermissionsContent             = JsonSerializer.Serialize(inputPermissions);
            
            bool result                         = false;

            // The first write for an account creates the record; later writes update it in place.
            if(targetPermissionsEntity == null)
            {
                targetPermissionsEntity             = new()
                {
                    Id          = Guid.NewGuid().ToString(),
                    AccountId   = targetAccountId,
                    Content     = inputPermissionsContent,
                    CreatedAt   = DateTime.Now,
                    UpdatedAt   = DateTime.Now
                };
                result                              = await _permissionRepository.CreatePermissionAsync(targetPermissionsEntity) > 0;
            }
            else 
            {
                targetPermissionsEntity.Content     = inputPermissionsContent;
                targetPermissionsEntity.UpdatedAt   = DateTime.Now;
                result                              = await _permissionRepository.UpdatePermissionAsync(targetPermissionsEntity) > 0;
            }

            if(result)
            {
                // Taken from the entity, which in both branches belongs to targetAccountId.
                InvalidateAuthInfoCacheForAccount(targetPermissionsEntity.AccountId);
            }
                
            return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
        }
        else
        {
            return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidPermissionContent", isPartialContentValid.Item2));
        }
    }

    /// <summary>
    /// Promotion to Root is refused before constraints or the target are examined, and it is
    /// reported as InvalidCredentials.
    /// </summary>
    public async Task<IApiResponseMessage> SetAccountTypeAsync(string accountId, AuthApiAccountType accountType, AuthOperationConstraints? setterConstraints = null)
    {
        if(accountType == AuthApiAccountType.Root)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.InvalidCredentials, T("ApiAccountService.InvalidAccountType"));
        }

        var constraintsCheckResult          = (await ValidateConstraintsAsync(setterConstraints));

        if(!constraintsCheckResult.IsApiSuccess)
        {
            return constraintsCheckResult;
        }

        var targetAccountEntity             = await _accountRepository.GetAccountByIdAsync(accountId);
        
        if(targetAccountEntity == null)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidTargetAccountId", accountId));
        }

        // Stores the underlying value; reads elsewhere convert it back with AsTyped.
        targetAccountEntity.AccountType     = accountType.Value;
        
        // Only the account type changes; permissions already stored are kept as they are.
        bool result                         = await _accountRepository.UpdateAccountAsync(targetAccountEntity) > 0;

        if(result)
        {
            InvalidateAuthInfoCacheForAccount(targetAccountEntity.Id);
        }
                
        return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);

    }

    /// <exception cref="ArgumentNullException" />
    /// <exception cref="ApiFailedException" />
    public async Task<IApiResponse<ApiAccountBatchCreationResult>> BatchAccountSetupAsync(string project, string workspace, AuthApiAccountType accountType, IList<ApiCreateAccountRequest> accountsRequest)
    {
        // Batch creation runs no setter-constraint check and rejects Root outright. It validates
        // the project and the optional workspace, sorts duplicates, validates emails, builds
        // entities in parallel, and bulk-inserts accounts, permissions, credentials and links.
        // Duplicates are reported in the result rather than failing the batch.
        if(accountType == AuthApiAccountType.Root)
        {
            return ApiResponseFactory.Create<ApiAccountBatchCreationResult>(ResponseErrorCode.InvalidCredentials, T("ApiAccountService.InvalidAccountType"));
        }

        var projectEntity = await _projectRepository.GetProjectByNameAsync(project);
        if(projectEntity == null)
        {
            return ApiResponseFactory.Create<ApiAccountBatchCreationResult>(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));
        }
        // Mirrors single-create: inactive projects are blocked from new account creation.
        if(!projectEntity.IsActive)
        {
            return ApiResponseFactory.Create<ApiAccountBatchCreationResult>(ResponseErrorCode.ResourceDeactivated, T("ApiAccountService.ProjectDeactivated"));
        }

        string? workspaceId = null;
        WorkspaceEntity? workspaceEntity = null;
        // An empty workspace name means no links are created for the batch.
        if(workspace.IsValidStr())
        {
            workspaceEntity = await _workspaceRepository.GetWorkspaceByNameAsync(projectEntity.Id, workspace);
            if(workspaceEntity == null)
            {
                return ApiResponseFactory.Create<ApiAccountBatchCreationResult>(ResponseErrorCode.ValidationError, T("ApiAccountService.WorkspaceNotFound"));
            }
            workspaceId = workspaceEntity.Id;
        }

        // 1. Resolve defaults ONCE (no per-item alloc of the same permission snapshot)
        var defaultPermissionsRaw   = AuthConfigurator.GetNewAccountPermissionsForAccount(projectEntity.Name, accountType);
        // One serialised snapshot is shared by every permission entity in the batch.
        var defaultPermissions      = JsonSerializer.Serialize(defaultPermissionsRaw);
        // A single local timestamp shared by all rows created in this batch.
        var dateTimeNow             = DateTime.Now;

        // 2. Single round-trip duplicate lookup.
        var existingCompositeIds    = await _accountRepository.GetExistingAccountCompositeIdsAsync(
                                            projectEntity.Id,
                                            accountsRequest.Select(accountRequest => accountRequest.GetCompositeId()));

        // Collects both outcomes: requests skipped as existing and responses for created accounts.
        var result                  = new ApiAccountBatchCreationResult();

        // Pre-allocate lists for the bulk inserts so we don't pay for incremental List<T> growth.
        var accountsToInsert        = new List<AccountEntity>(accountsRequest.Count);
        var workspaceLinksToInsert  = new List<WorkspaceLinkEntity>(accountsRequest.Count);
        var permissionsToInsert     = new List<PermissionEntity>(accountsRequest.Count);
        var credentialsToInsert     = new List<CredentialEntity>(accountsRequest.Count);

        // 3. Triage duplicates vs new (cheap, single pass); an account met earlier in the batch
        // joins the set, so a second copy counts as existing too.
        var newRequests             = new List<ApiCreateAccountRequest>(accountsRequest.Count);
        foreach(var accountRequest in accountsRequest)
        {
            // Add returns false when the composite id is already in the set. For example, with "x"
            // stored and requests [x, y, x], both copies of "x" are existing. With nothing stored,
            // the first "x" is new and the second is existing.
            if(!existingCompositeIds.Add(accountRequest.GetCompositeId()))
            {
                result.AlreadyExistsAccounts.Add(accountRequest);
            }
            else
            {
                newRequests.Add(accountRequest);
            }
        }

        // 4. Per-email validation against the project configuration.
        foreach(var email in newRequests.Select(r => r.Email).Where(e => e.IsValidStr()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A single invalid email fails the whole batch before anything is inserted. Emails are
            // deduplicated case-insensitively and normalised inside ValidateAccountEmailAsync.
            var emailValidation = await ValidateAccountEmailAsync(projectEntity.Name, email);
            if(!emailValidation.IsApiSuccess)
            {
                return emailValidation.AsResponse<ApiAccountBatchCreationResult>();
            }
        }

        // 5. Build all entities in parallel. Mapper, JSON snapshots, RNG and Guid are independent per item.
        var built = newRequests.AsParallel().AsOrdered().Select(accountRequest =>
        {
            // Generated first because the credential hash and every related row depend on the new
            // account id.
            string accountId  = Guid.NewGuid().ToString();
            // A separate salt per account, as on the single-account path.
            string salt       = TokensUtil.GenerateSalt(16);
            // Trimmed as on the single-account paths and at login.
            string hashed     = TokensUtil.Hash(accountId + "-" + accountRequest.Password?.Trim(), salt);

            // Email is trimmed and lowercased as in UpdateAccountAsync. The API key and alias are
            // null because the batch creates only user accounts.
            var accountEntity = new AccountEntity
            {
                Id          = accountId,
                Email       = accountRequest.Email?.Trim().ToLowerInvariant(),
                PhoneNumber = accountRequest.Phone,
                AliasName   = null,
                ApiKey      = null,
                Username    = accountRequest.Username,
                AccountType = accountType.Value,
                ProjectId   = projectEntity.Id,
                ProjectName = projectEntity.Name,
                IsActive    = true,
                CreatedAt   = dateTimeNow,
                UpdatedAt   = dateTimeNow
            };
            var permissionEntity = new PermissionEntity
            {
                Id          = Guid.NewGuid().ToString(),
                AccountId   = accountId,
                Content     = defaultPermissions,
                CreatedAt   = dateTimeNow,
                UpdatedAt   = dateTimeNow
            };
            var credentialEntity = new CredentialEntity
            {
                Id          = Guid.NewGuid().ToString(),
                AccountId   = accountId,
                IsActive    = true,
                Password    = hashed,
                Salt        = salt,
                CreatedAt   = dateTimeNow,
                UpdatedAt   = dateTimeNow
            };
            var workspaceLink = workspaceId == null ? null : new WorkspaceLinkEntity
            {
                Id          = Guid.NewGuid().ToString(),
                AccountId   = accountId,
                WorkspaceId = workspaceId,
                CreatedAt   = dateTimeNow,
                UpdatedAt   = dateTimeNow
            };

            // The response is built from the in-memory entity, not read back from storage. Its
            // permissions are the raw defaults, whereas single-account reads return enriched
            // permissions.
            var response      = ApiCompleteAccountResponse.FromAccount(_mapper.MapFromModel<ApiAccountResponse, AccountEntity>(accountEntity));
            response.Permissions  = defaultPermissionsRaw;
            if(workspaceLink != null)
            {
                // The captured workspace entity supplies name and description; it is non-null
                // whenever a link exists, because both come from the same workspace lookup.
                response.LinkedWorkspaces = new[]
                {
                    new ApiWorkspaceLinkResponse
                    {
                        WorkspaceId           = workspaceLink.WorkspaceId,
                        WorkspaceName         = workspaceEntity!.Name,
                        WorkspaceDescription  = workspaceEntity.Description
                    }
                };
            }

            return (accountEntity, permissionEntity, credentialEntity, workspaceLink, response);
        }).ToList();

        // Fills the insert lists sequentially after the parallel phase, since List.Add is not
        // thread-safe.
        foreach(var (accountEntity, permissionEntity, credentialEntity, workspaceLink, response) in built)
        {
            accountsToInsert.Add(accountEntity);
            permissionsToInsert.Add(permissionEntity);
            credentialsToInsert.Add(credentialEntity);
            if(workspaceLink != null)
            {
                workspaceLinksToInsert.Add(workspaceLink);
            }
            result.CreatedAccounts.Add(response);
        }

        // 6. Bulk-insert.
        if(accountsToInsert.Count == 0)
        {
            // A batch consisting only of existing accounts succeeds with an empty CreatedAccounts
            // list and no insert calls.
            return ApiResponseFactory.Create(ResponseErrorCode.Success, result);
        }

        // The && chain short-circuits, so a failed insert skips the later ones while rows already
        // inserted stay. Link insertion is skipped when no workspace was given.
        bool batchInserted = await _accountRepository.BatchCreateAccountsAsync(accountsToInsert) > 0
                          && await _permissionRepository.BatchCreatePermissionAsync(permissionsToInsert) > 0
                          && await _credentialRepository.BatchCreateCredentialAsync(credentialsToInsert) > 0
                          && (workspaceLinksToInsert.Count == 0 || await _workspaceLinkRepository.BatchCreateWorkspaceLinkAsync(workspaceLinksToInsert) > 0);
        if(!batchInserted)
        {
            // On failure, the collected result is discarded and only the error is returned.
            return ApiResponseFactory.Create<ApiAccountBatchCreationResult>(ResponseErrorCode.ValidationError, T("ApiAccountService.FailedToBatchCreate"));
        }

        return ApiResponseFactory.Create(ResponseErrorCode.Success, result);
    }

    /// <exception cref="ApiFailedException" />
    private async Task<IApiResponseMessage> ValidateConstraintsAsync(AuthOperationConstraints? setterConstraints)
    {
        // Null constraints mean no check at all. Internal calls such as default-permission
        // assignment rely on this to write to an account without a setter.
        if(setterConstraints == null)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.Success);
        }

        // Resolve the setter account using its persisted identity.
        var getSetterResult = await GetCompleteAccountAsync(setterConstraints.SetterAccountId);

        // Any failed lookup of the setter is reported as SetterError, not the lookup's own code.
        if(!getSetterResult.IsApiSuccess)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidSetterAccountId", setterConstraints.SetterAccountId));
        }

        // Non-null after the success check, since GetCompleteAccountAsync returns success only
        // with an account.
        var setterAccount           = getSetterResult.Response!;
        var setterAccountType       = setterAccount.AccountType;

        // Root satisfies every constraint.
        if(setterAccountType == AuthApiAccountType.Root)
        {
            // Returns before the target is resolved, so Root passes even with an invalid target id
            // or missing creation info.
            return ApiResponseFactory.Create(ResponseErrorCode.Success);
        }
        
        AuthApiAccountType targetAccountType;
        
        ApiCompleteAccountResponse? targetAccount = null;
        string projectName;

        // Existing target: fetch it so target constraints are evaluated against its current state;
        // project and account type are taken from the target.
        if(setterConstraints.EntityState == AuthOperationEntityState.Existing)
        {
            // An existing-entity operation requires a well-formed target id. A null id is reported
            // using an empty string.
            if(!setterConstraints.TargetAccountId.IsValidUUID())
            {
                return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidTargetAccountId", setterConstraints.TargetAccountId ?? string.Empty));
            }

            // An unknown target is reported as SetterError rather than NotFound.
            var getTargetResult = await GetCompleteAccountAsync(setterConstraints.TargetAccountId);
            if(!getTargetResult.IsApiSuccess)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidTargetAccountId", setterConstraints.TargetAccountId));
            }

            targetAccount       = getTargetResult.Response;
            // For an existing target, the project and type come from the stored account and any
            // values in the constraints are ignored.
            projectName         = targetAccount!.Project;
            targetAccountType   = targetAccount.AccountType;
        }
        // Creation: the target does not exist yet, so the caller supplies the project and account type.
        // A supplied target id is still resolved so target constraints can be evaluated.
        else
        {
            // Both values are required, because the access rule below needs a project and a target
            // type.
            if(setterConstraints.ProjectName is null || setterConstraints.AccountType is null)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.BadRequest, T("ApiAccountService.MissingCreationTargetInfo"));
            }

            projectName         = setterConstraints.ProjectName;
            targetAccountType   = setterConstraints.AccountType;

            // A well-formed id must resolve; a missing or malformed id leaves targetAccount null.
            if(setterConstraints.TargetAccountId.IsValidUUID())
            {
                var getTargetResult = await GetCompleteAccountAsync(setterConstraints.TargetAccountId);
                if(!getTargetResult.IsApiSuccess)
                {
                    return ApiResponseFactory.Create(ResponseErrorCode.SetterError, TF("ApiAccountService.InvalidTargetAccountId", setterConstraints.TargetAccountId));
                }
                targetAccount = getTargetResult.Response;
            }
        }
        
        // The configurator decides per project whether the setter's type may act on the target's
        // type; the message key reflects whether the operation creates or modifies.
        if(!AuthConfigurator.EvaluateAccountAccess(projectName, setterAccountType, targetAccountType))
        {
            string key = setterConstraints.EntityState == AuthOperationEntityState.Existing
                ? "ApiAccountService.NotAllowedToModifyTargetAccount"
                : "ApiAccountService.NotAllowedToCreateAccount";
            return ApiResponseFactory.Create(ResponseErrorCode.InvalidCredentials, TF(key, targetAccountType.ToString()));
        }

        // Evaluate declared constraints
        foreach(var constraint in setterConstraints.Constraints)
        {
            // Every declared constraint must pass, and the first failure returns. Constraint types
            // not handled by this switch are passed over without effect.
            switch(constraint.Item1)
            {
                case SetterConstrainType.SetterHasProject:
                    // Ordinal string comparison of project names, so the case must match exactly.
                    if(setterAccount.Project != constraint.Item2)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.SetterHasProject, constraint.Item2));
                    }
                break;
                case SetterConstrainType.SetterHasWorkspace:
                    // Workspace names are compared exactly here, unlike the case-insensitive check
                    // when links are added.
                    if(!setterAccount.LinkedWorkspaces.Any(w => w.WorkspaceName == constraint.Item2))
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.SetterHasWorkspace, constraint.Item2));
                    }
                break;
                case SetterConstrainType.SetterHasPermission:
                    // The value must split on ':' into exactly two parts, and the second part is
                    // passed first to PermissionMatchesActionScope. For example, "a:b" gives
                    // ["a","b"], while "a:b:c" gives three parts and a BadRequest.
                    var reqPerms = constraint.Item2.Split(':');
                    if(reqPerms.Length != 2)
                    {
                       return ApiResponseFactory.Create(ResponseErrorCode.BadRequest, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.SetterHasPermission, constraint.Item2));
                    }
                    if(!setterAccount.Permissions.PermissionMatchesActionScope(reqPerms[1], reqPerms[0]).match)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.SetterHasPermission, constraint.Item2));
                    }
                break;
                case SetterConstrainType.TargetHasProject:
                    // Creation without a target id leaves targetAccount null, so every Target*
                    // constraint fails in that case.
                    if(targetAccount == null)
                    {
                        // No target account to check against.
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasProject, constraint.Item2));
                    }
                    if(targetAccount.Project != constraint.Item2)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasProject, constraint.Item2));
                    }
                break;
                case SetterConstrainType.TargetHasWorkspace:
                    if(targetAccount == null)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasWorkspace, constraint.Item2));
                    }
                    // Only active workspaces appear in LinkedWorkspaces, so a link to an inactive
                    // workspace does not satisfy this constraint.
                    if(!targetAccount.LinkedWorkspaces.Any(w => w.WorkspaceName == constraint.Item2))
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasWorkspace, constraint.Item2));
                    }
                break;
                case SetterConstrainType.TargetHasPermission:
                    if(targetAccount == null)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasPermission, constraint.Item2));
                    }
                    // Same two-part split and argument order as the setter permission check,
                    // applied to the target's enriched permissions.
                    var reqTPerms = constraint.Item2.Split(':');
                    if(reqTPerms.Length != 2)
                    {
                       return ApiResponseFactory.Create(ResponseErrorCode.BadRequest, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasPermission, constraint.Item2));
                    }
                    if(!targetAccount.Permissions.PermissionMatchesActionScope(reqTPerms[1], reqTPerms[0]).match)
                    {
                        return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, TF("ApiAccountService.InvalidConstraintForValue", SetterConstrainType.TargetHasPermission, constraint.Item2));
                    }
                break;
            }
        }
        
        // Reached only after the access rule and every declared constraint have passed.
        return ApiResponseFactory.Create(ResponseErrorCode.Success);
    }

    /// <exception cref="ApiFailedException" />
    private async Task<IApiResponse<ApiCompleteAccountResponse>> GetCompleteAccountResponseAsync(AccountEntity accountEntity)
    {
       // Reads the account's links first; the permission record is fetched last and is the only
       // step here that can throw.
       var linkEntities = await _workspaceLinkRepository.GetWorkspaceLinksByAccountIdAsync(new [] { accountEntity.Id });

        var accountResponse     = _mapper.MapFromModel<ApiAccountResponse, AccountEntity>(accountEntity);
        var response            = ApiCompleteAccountResponse.FromAccount(accountResponse);

        // Factor the owning project's active state into the per-account flag so callers that
        // gate outcomes on IsActive drop access for every account in a disabled project.
        var project             = await _projectRepository.GetProjectByIdAsync(accountEntity.ProjectId);
        // The account is active only if both it and its project are active. For example, an active
        // account in an inactive project, or with no project found, is reported inactive.
        response.IsActive       = response.IsActive && (project?.IsActive ?? false);

        // Links to inactive workspaces are left out, so callers see only usable workspaces.
        response.LinkedWorkspaces = linkEntities
            .Where(link => link.WorkspaceIsActive)
            .Select(link => new ApiWorkspaceLinkResponse
            {
                WorkspaceId           = link.WorkspaceId,
                WorkspaceName         = link.WorkspaceName,
                WorkspaceDescription  = link.WorkspaceDescription
            })
            .ToList();

        var permissionEntity = await _permissionRepository.GetPermissionByAccountIdAsync(accountEntity.Id);

        if(permissionEntity == null)
        {
            // Every account read through this path needs a permission record; one without it makes
            // the read throw instead of returning.
            throw new ApiFailedException(TF("ApiAccountService.InvalidPermissionSetupForAccount", accountEntity.Id));
        }
        else
        {
            // Enriches stored content with empty input, the same call GetAccountPermissionsAsync
            // uses.
            response.Permissions  = AuthConfigurator.EnrichPermissionContent(permissionEntity.Content, string.Empty, accountEntity.ProjectName, accountEntity.AccountType.AsTyped<AuthApiAccountType>());
        }

        return ApiResponseFactory.Create(ResponseErrorCode.Success, response);
    }

    /// <exception cref="ArgumentNullException" />
    /// <exception cref="ApiFailedException" />
    private async Task<IApiResponseMessage> DoCreateAccountAsync(string project, AuthApiAccountType accountType, ApiAccountRequest request)
    {      
        // Root is accepted only for the configured default account's pseudo. The null-forgiving
        // operator assumes a default account is configured whenever Root creation is attempted.
        if(accountType == AuthApiAccountType.Root && request.GetPseudo() != AuthConfigurator.DefaultAccount!.Account.GetPseudo())
        {
            return ApiResponseFactory.Create(ResponseErrorCode.InvalidCredentials, T("ApiAccountService.InvalidAccountType"));
        }

        var projectEntity = await _projectRepository.GetProjectByNameAsync(project);

        // Checked before the missing-project branch, so an inactive project reports
        // ResourceDeactivated.
        if(projectEntity != null && !projectEntity.IsActive)
        {
            // New account provisioning is blocked for inactive projects.
            return ApiResponseFactory.Create(ResponseErrorCode.ResourceDeactivated, T("ApiAccountService.ProjectDeactivated"));
        }
        
        if(projectEntity != null)
        {
            // The email is checked before any mapping or write, so a rejected email leaves no
            // account behind.
            var emailValidation = await ValidateAccountEmailAsync(projectEntity.Name, request.Email);
            if(!emailValidation.IsApiSuccess)
            {
                return emailValidation;
            }

            // The mapper fills the entity from the request, and then project and account type are
            // overwritten with server-side values.
            var accountEntity       = _mapper.MapToModel<ApiAccountRequest, AccountEntity>(request);
            accountEntity.ProjectId = projectEntity.Id;
            accountEntity.ProjectName = projectEntity.Name;
            accountEntity.AccountType = accountType.Value;
            
            return await DoCreateAccountAsync(accountEntity);
        }
        else
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));
        }
    }

    /// <summary>
    /// Validates the trimmed, lowercased email against the project's account email rules.
    /// Succeeds without checking when no email is supplied.
    /// </summary>
    private Task<IApiResponseMessage> ValidateAccountEmailAsync(string projectName, string? email)
    {
        // Missing or empty emails are accepted so accounts without an email can be created and
        // updated.
        if(!email.IsValidStr())
        {
            return Task.FromResult<IApiResponseMessage>(ApiResponseFactory.Create(ResponseErrorCode.Success));
        }

        // Normalised before it is passed on, so the configurator's rules see the same form that is
        // stored.
        return AuthConfigurator.ValidateAccountEmailAsync(projectName, email!.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// API-key accounts carry no email, phone or username; the key and alias identify them. The
    /// inactive and missing project checks mirror user-account creation.
    /// </summary>
    private async Task<IApiResponseMessage> DoCreateApiKeyAsync(string project, string apiKey, string? alias)
    {
        var projectEntity = await _projectRepository.GetProjectByNameAsync(project);

        if(projectEntity != null && !projectEntity.IsActive)
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ResourceDeactivated, T("ApiAccountService.ProjectDeactivated"));
        }

        if(projectEntity != null)
        {
            var accountEntity       = new AccountEntity
            {
                Id          = Guid.NewGuid().ToString(),
                AliasName   = alias,
                ApiKey      = apiKey,
                AccountType = AuthApiAccountType.ApiKey.Value,
                IsActive    = true,
                Email       = null,
                PhoneNumber = null,
                Username    = null,
                ProjectName = projectEntity.Name,
                ProjectId   = projectEntity.Id,
                CreatedAt   = DateTime.UtcNow,
                UpdatedAt   = DateTime.UtcNow
            };

            return await DoCreateAccountAsync(accountEntity);
        }
        else
        {
            return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, T("ApiAccountService.ProjectNotFound"));
        }
    }

    /// <summary>
    /// Shared insert step for user accounts and API keys: conflict check, insert, then default
    /// permissions. If assigning permissions fails, the account row stays and the permission error
    /// is returned. Later reads of that account through GetCompleteAccountResponseAsync then throw
    /// ApiFailedException.
    /// </summary>
    private async Task<IApiResponseMessage> DoCreateAccountAsync(AccountEntity accountEntity)
    {
        // What counts as a conflict is decided by the repository's check on the whole entity.
        if(await _accountRepository.CheckAccountExistAsync(accountEntity))
        {
            return ApiResponseFactory.Create(ResponseErrorCode.Conflict, T("ApiAccountService.AccountAlreadyExist"));
        }

        bool result = await _accountRepository.CreateAccountAsync(accountEntity) > 0;

        // Assign default permissions
        if(result)
        {
            // Setting new account's own permissions works because no permission checks are performed on new accounts
            return await SetPermissionsAsync(accountEntity.Id, AuthConfigurator.GetNewAccountPermissionsForAccount(accountEntity.ProjectName, accountEntity.AccountType.AsTyped<AuthApiAccountType>()), null);
        }

        // Reached only when the insert failed, because success returns from the permission step
        // above, so this yields ValidationError.
        return ApiResponseFactory.Create(result ? ResponseErrorCode.Success : ResponseErrorCode.ValidationError);
    }

    /// <summary>
    /// Removes all workspace links for the given account.
    /// Cache invalidation is performed by the caller (DeleteAccountAsync).
    /// </summary>
    private async Task<IApiResponseMessage> DoRemoveWorkspaceLinkAsync(string accountId)
    {
        // Deletes links one at a time and stops at the first delete that affects zero rows,
        // keeping the ones already removed.
        var links = await _workspaceLinkRepository.GetWorkspaceLinksByAccountIdAsync(new [] { accountId });

        foreach(var link in links)
        {
            if(await _workspaceLinkRepository.DeleteWorkspaceLinkAsync(link.Id) <= 0)
            {
                return ApiResponseFactory.Create(ResponseErrorCode.ValidationError);
            }
        }

        // An account with no links succeeds without any delete call.
        return ApiResponseFactory.Create(ResponseErrorCode.Success);
    }
}
