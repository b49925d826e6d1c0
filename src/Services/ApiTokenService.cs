/*
 * Issues, checks, extends and revokes per-device account access tokens kept in the access token
 * repository, and returns each result through ApiResponseFactory. Token lifetimes come from the
 * auth configurator for the given project and account type, read at the moment they are used. Two
 * in-memory caches, both keyed by the token string, hold auth metadata and auth responses.
 * Refresh, extend and revoke clear both entries for the affected token string so cached lookups do
 * not outlive the stored row. Bad, missing or expired tokens come back as error responses, while a
 * repository write that reports zero or fewer rows throws ApiFatalException.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;
using Jalvavik.Api.Auth.Identity.Tokens;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Mapper;
using Jalvavik.Core.Utils;
using Jalvavik.Localization;
using Jalvavik.Monitoring;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Auth.Identity.Services
{
    internal class ApiTokenService : IApiTokenService
    {
        private readonly IApiAccessTokenRepository _accessTokenRepository;
        private readonly IApiProjectRepository _projectRepository;
        private readonly ITypeMapper _apiMapper;
        /// <summary>
        /// Keyed by the raw token string, so an entry becomes unreachable once the stored token
        /// value is replaced.
        /// </summary>
        private readonly IApiMemoryCache<string, IAuthContextMetaData> _metaDataCache;
        /// <summary>
        /// Keyed by the same token string as the metadata cache, so both have to be cleared
        /// together.
        /// </summary>
        private readonly IApiMemoryCache<string, ApiAuthResponse> _authInfoMemoryCache;
        private readonly IMonitoringService _monitoringService;

        private readonly ServiceConfiguratorProvider<IApiAuthConfigurator> _authConfiguratorProvider;

        /// <summary>
        /// Each read calls GetInstance on the provider, so expiry settings are fetched per use
        /// instead of being captured at construction.
        /// </summary>
        private IApiAuthConfigurator AuthConfigurator => _authConfiguratorProvider.GetInstance();

        public ApiTokenService(IApiAccessTokenRepository accessTokenRepository, IApiProjectRepository projectRepository, ServiceConfiguratorProvider<IApiAuthConfigurator> authConfiguratorProvider, ITypeMapper apiMapper, IApiMemoryCache<string, IAuthContextMetaData> metaDataCache, IApiMemoryCache<string, ApiAuthResponse> authInfoMemoryCache, IMonitoringService monitoringService)
        {
            _accessTokenRepository = accessTokenRepository;
            _projectRepository = projectRepository;
            _authConfiguratorProvider = authConfiguratorProvider;
            _apiMapper = apiMapper;
            _metaDataCache = metaDataCache;
            _authInfoMemoryCache = authInfoMemoryCache;
            _monitoringService = monitoringService;
        }

        /// <summary>
        /// Removes the token entity of an account from cache
        /// </summary>
        /// <param name="token">Token value to remove from cache</param>
        private void InvalidateAuthInfoCacheForToken(string token)
        {
            // Both caches are cleared with the same key; clearing only one would leave the other
            // answering for a token that has changed or is gone.
            _metaDataCache.Remove(token);
            _authInfoMemoryCache.Remove(token);
        }

        /// <summary>
        /// Refresh (revoke and regenerate) the account access token if exist, else generate new token
        /// </summary>
        /// <param name="device">The request device</param>
        /// <param name="projectName">The request project name</param>
        /// <param name="accountId">Associated account identifier</param>
        /// <param name="accountType">Associated account type</param>
        /// <returns>ApiAccessTokenResponse</returns>
        public async Task<IApiResponse<ApiAccessTokenResponse>> RefreshTokenAsync(string device, string projectName, string accountId, AuthApiAccountType accountType)
        {
            ProjectEntity project = await _projectRepository.GetProjectByNameAsync(projectName);
            // A missing project and an inactive one give the same ProjectInactive error, and no
            // token is touched in either case.
            if (project == null || !project.IsActive)
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.ProjectInactive, TranslatorExtension.Translate("ApiTokenService.ProjectDeactivated"));
            }
            // All tokens of the account are scanned, but the method returns inside the loop, so
            // only the first token whose Device matches is refreshed; with no match, a new token
            // row is created below.
            IEnumerable<AccessTokenEntity> tokens = await _accessTokenRepository.GetAccessTokensByAccountIdAsync(accountId);
            foreach (AccessTokenEntity token in tokens)
            {
                // String equality here is ordinal and case-sensitive, so device names differing
                // only in case count as different devices.
                if (token.Device == device)
                {
                    // The new expiry counts from now, not from the old expiry: with 60 minutes
                    // configured, refreshing at 10:15 sets 11:15 whatever the previous value was.
                    int willExpireInMinutes = AuthConfigurator.GetTokenExpiryMinutes(projectName, accountType);
                    DateTime previousExpireAt = token.ExpiryDate;
                    int minutesToExpire = (DateTime.Now - token.ExpiryDate).Minutes;
                    token.ExpiryDate = DateTime.Now.AddMinutes(willExpireInMinutes);
                    // The extra properties are pushed only for the using block, so they attach to
                    // this debug entry alone.
                    using (MonitoringLogContext.PushProperties(("previousExpireAt", previousExpireAt), ("minutesToExpire", minutesToExpire), ("willExpireInMinutes", willExpireInMinutes), ("expiresAt", token.ExpiryDate.ToString())))
                    {
                        _monitoringService.LogDebug("Refreshing token for account {accountId} of type {accountType}", accountId, accountType.Value);
                    }

                    // This must run before the next line replaces token.Token, because the caches
                    // are keyed by the old value and could not be cleared afterwards.
                    InvalidateAuthInfoCacheForToken(token.Token);

                    // The row keeps its Id and CreatedAt; only the token value and expiry change
                    // before the update.
                    token.Token = TokenGenerator.GenerateAccountToken();
                    // The repository reports an affected count, and zero or less counts as
                    // failure; by this point the old token's cache entries are already gone.
                    if (await _accessTokenRepository.UpdateAccessTokenAsync(token) <= 0)
                    {
                        throw new ApiFatalException(TranslatorExtension.Translate("ApiTokenService.UnableToUpdateToken"));
                    }
                    ApiAccessTokenResponse accessTokenResponse = _apiMapper.MapFromModel<ApiAccessTokenResponse, AccessTokenEntity>(token);
                    return ApiResponseFactory.Create(ResponseErrorCode.None, accessTokenResponse);
                }
            }

            // Generate new token
            AccessTokenEntity tokenEntity = new()
            {
                Id = Guid.NewGuid().ToString(),
                AccountId = accountId,
                Device = device,
                ExpiryDate = DateTime.Now.AddMinutes(AuthConfigurator.GetTokenExpiryMinutes(projectName, accountType)),
                Token = TokenGenerator.GenerateAccountToken(),
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now
            };
            // A failed insert throws the same fatal exception as a failed update rather than
            // returning an error response.
            if (await _accessTokenRepository.CreateAccessTokenAsync(tokenEntity) <= 0)
            {
                throw new ApiFatalException(TranslatorExtension.Translate("ApiTokenService.UnableToUpdateToken"));
            }
            ApiAccessTokenResponse result = _apiMapper.MapFromModel<ApiAccessTokenResponse, AccessTokenEntity>(tokenEntity);
            return ApiResponseFactory.Create(ResponseErrorCode.None, result);
        }

        /// <summary>
        /// Resolves account access token if it exists and is not expired, else returns an error
        /// </summary>
        /// <param name="token">Token value</param>
        /// <returns>ApiAccessTokenResponse</returns>
        public async Task<IApiResponse<ApiAccessTokenResponse>> ResolveTokenAsync(string token)
        {
            // Blank or otherwise rejected strings fail early without a repository call.
            if (!token.IsValidStr())
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.InvalidAccessToken, TranslatorExtension.Translate("ApiTokenService.InvalidAccessToken"));
            }

            // Reads the repository directly; neither cache is consulted here.
            AccessTokenEntity tokenEntity = await _accessTokenRepository.GetAccessTokenByTokenAsync(token);
            if (tokenEntity == null)
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.InvalidAccessToken, TranslatorExtension.Translate("ApiTokenService.InvalidAccessToken"));
            }
            else if (tokenEntity.ExpiryDate < DateTime.Now)
            {
                // Expired tokens share the InvalidAccessToken code and differ only in the message.
                // The comparison is strict, so a token whose expiry equals the current time still
                // resolves.
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.InvalidAccessToken, TranslatorExtension.Translate("ApiTokenService.AccessTokenExpired"));
            }
            ApiAccessTokenResponse result = _apiMapper.MapFromModel<ApiAccessTokenResponse, AccessTokenEntity>(tokenEntity);
            return ApiResponseFactory.Create(ResponseErrorCode.None, result);
        }

        /// <summary>
        /// Extends account access token expiry by one period configured for its project and account type
        /// </summary>
        /// <param name="token">Token value</param>
        /// <param name="projectName">The token's project name</param>
        /// <param name="accountType">The token's account type</param>
        /// <returns>ApiAccessTokenResponse</returns>
        public async Task<IApiResponse<ApiAccessTokenResponse>> ExtendTokenExpiryAsync(string token, string projectName, AuthApiAccountType accountType)
        {
            if (!token.IsValidStr())
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.InvalidAccessToken, TranslatorExtension.Translate("ApiTokenService.InvalidAccessToken"));
            }
            // Tokens recognised as API keys return success with no data, and nothing is looked up
            // or extended.
            if (TokenGenerator.IsApiKeyToken(token))
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.None, (string)null);
            }

            AccessTokenEntity tokenEntity = await _accessTokenRepository.GetAccessTokenByTokenAsync(token);
            if (tokenEntity == null)
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.InvalidAccessToken, TranslatorExtension.Translate("ApiTokenService.InvalidAccessToken"));
            }
            else if (tokenEntity.ExpiryDate < DateTime.Now)
            {
                return ApiResponseFactory.Create<ApiAccessTokenResponse>(ResponseErrorCode.InvalidAccessToken, TranslatorExtension.Translate("ApiTokenService.AccessTokenExpired"));
            }

            // Kept only for the log entry written after the update.
            DateTime previousExpireAt = tokenEntity.ExpiryDate;
            // The extension is the configured expiry: expiring 11:00 with 60 minutes configured, it
            // moves to 12:00, and extended again to 13:00.
            TimeSpan lifespan = TimeSpan.FromMinutes(AuthConfigurator.GetTokenExpiryMinutes(projectName, accountType));
            tokenEntity.ExpiryDate += lifespan;
            // UpdatedAt is stamped with the current time, while ExpiryDate moves relative to its
            // own earlier value.
            tokenEntity.UpdatedAt = DateTime.Now;
            // On failure the exception leaves both caches untouched, because invalidation happens
            // only after a successful write.
            if (await _accessTokenRepository.UpdateAccessTokenAsync(tokenEntity) <= 0)
            {
                throw new ApiFatalException(TranslatorExtension.Translate("ApiTokenService.UnableToUpdateToken"));
            }

            using (MonitoringLogContext.PushProperties(("previousExpireAt", previousExpireAt), ("extendedByMinutes", lifespan.TotalMinutes), ("expiresAt", tokenEntity.ExpiryDate.ToString())))
            {
                _monitoringService.LogDebug("Extending token expiry for account {accountId}", tokenEntity.AccountId);
            }

            // The caller's string is used as the key; it equals the stored value because the
            // lookup above matched on it.
            InvalidateAuthInfoCacheForToken(token);

            ApiAccessTokenResponse result = _apiMapper.MapFromModel<ApiAccessTokenResponse, AccessTokenEntity>(tokenEntity);
            return ApiResponseFactory.Create(ResponseErrorCode.None, result);
        }

        /// <summary>
        /// Revokes account access token if any
        /// </summary>
        /// <param name="token">Token value to revoke</param>
        /// <returns>IApiResponseMessage</returns>
        public async Task<IApiResponseMessage> RevokeTokenAsync(string token)
        {
            // An invalid string skips the lookup, the delete and cache clearing, yet still gets a
            // success response.
            if (token.IsValidStr())
            {
                AccessTokenEntity accessToken = await _accessTokenRepository.GetAccessTokenByTokenAsync(token);
                if (accessToken != null)
                {
                    // The delete count is not checked, so the response is success whether or not a
                    // row was removed.
                    await _accessTokenRepository.DeleteAccessTokenAsync(accessToken.Id);
                }

                // Runs even when no row was found, so cache entries for an unknown or already
                // deleted token are dropped as well.
                InvalidateAuthInfoCacheForToken(token);
            }

            return ApiResponseFactory.Create(ResponseErrorCode.None);
        }
    }
}
