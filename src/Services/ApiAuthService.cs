/*
 * Authenticates accounts within a project and builds auth responses that pair account data with
 * tokens. It also resolves per-token context metadata for incoming requests. Login looks up the
 * account by pseudo, checks that it is active, checks the password and then refreshes a token.
 * Guest requests reuse a valid guest token where possible and otherwise create a new guest
 * account. Token-info and metadata lookups share the account and token services, and each has its
 * own memory cache keyed by the raw access token; entries are written only after a successful
 * resolution.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;
using Jalvavik.Api.Auth.Identity.Tokens;
using Jalvavik.Api.Auth.Tokens;
using Jalvavik.Api.Core.Cache;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Api.Core.Types;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Utils;
using static Jalvavik.Localization.TranslatorExtension;

namespace Jalvavik.Api.Auth.Identity.Services
{
	/// <summary>
	/// Serves both as the auth service and as the metadata resolver. Both roles share the same
	/// account, token and project dependencies and the configurator provider.
	/// </summary>
	internal class ApiAuthService : IApiAuthService, IApiMetadataResolver
	{
		#region Services
		private readonly IApiAccountService _accountService;
        private readonly IApiTokenService _tokenService;
        private readonly IApiProjectRepository _projectRepository;

        /// <summary>
        /// A hit in either cache returns the stored content directly, skipping the token, account
        /// and project checks that the uncached path performs.
        /// </summary>
        private readonly IApiMemoryCache<string, ApiAuthResponse> _authInfoMemoryCache;
		private readonly IApiMemoryCache<string, IAuthContextMetaData> _metaDataCache;

		/// <summary>
		/// The instance is fetched from the provider on every access rather than stored. The only
		/// caller is BuildMetaDataAsync.
		/// </summary>
		private IApiAuthConfigurator AuthConfigurator => _authConfiguratorProvider.GetInstance();
		private readonly ServiceConfiguratorProvider<IApiAuthConfigurator> _authConfiguratorProvider;
		#endregion

		#region Constructor
		public ApiAuthService(
			ServiceConfiguratorProvider<IApiAuthConfigurator> authConfiguratorProvider,
			IApiAccountService accountService,
			IApiTokenService tokenService,
			IApiProjectRepository projectRepository,
			IApiMemoryCache<string, ApiAuthResponse> authInfoMemoryCache,
			IApiMemoryCache<string, IAuthContextMetaData> metaDataCache)
		{
			_authConfiguratorProvider = authConfiguratorProvider;
			_accountService = accountService;
            _tokenService = tokenService;
			_projectRepository = projectRepository;

			_authInfoMemoryCache = authInfoMemoryCache;
			_metaDataCache = metaDataCache;
		}

		#endregion


		/// <summary>
		/// Every failure surfaces as an exception thrown by the two helpers, so a returned response
		/// is always Success.
		/// </summary>
		public async Task<IApiResponse<ApiAuthResponse>> LoginAsync(string project, ApiPseudoLoginRequest request)
		{
			var account = await RequestValidAccountForStandardLoginAsync(project, request.Pseudo);

			var authResult = await ValidateAccountLoginAsync(account, request.Device, request.Password);

			return ApiResponseFactory.Create(ResponseErrorCode.Success, authResult);
		}

		/// <summary>
		/// A resolvable token for a guest account is reused when no workspace is requested, or when
		/// the account is already linked to that workspace. An invalid token, or a guest not linked
		/// to the requested workspace, falls through to creating a new guest. For example, a valid
		/// guest token with workspace "w1" absent from LinkedWorkspaces produces a new guest linked
		/// to "w1" and leaves the old account unchanged.
		/// </summary>
		public async Task<IApiResponse<ApiAuthResponse>> GenerateGuestAccountIfNotExistAsync(string project, string workspace, string accessToken)
		{
			var tokenResult = await _tokenService.ResolveTokenAsync(accessToken);
			if (tokenResult.IsApiSuccess)
			{
				var account = await _accountService.GetCompleteAccountAsync(tokenResult.Response.AccountId);
				if (!account.IsApiSuccess)
				{
					throw new ApiInvalidOperationException(account.ErrorCode, account.Message);
				}

				// A valid token belonging to a non-guest account is rejected rather than replaced
				// with a guest.
				if (account.Response.AccountType != AuthApiAccountType.Guest)
				{
					throw new ApiUnauthorizedException(Translate("ApiAuthService.InvalidAccountSetup"));
				}

				// With no valid workspace requested, any existing guest account satisfies the
				// request.
				if (!workspace.IsValidStr())
				{
					var authInfo = ApiAuthResponse.FromCompleteAccount(account.Response, tokenResult.Response);
					return ApiResponseFactory.Create(ResponseErrorCode.Success, authInfo);
				}
				if (account.Response.LinkedWorkspaces.Any(lw => lw.WorkspaceName == workspace))
				{
					var authInfo = ApiAuthResponse.FromCompleteAccount(account.Response, tokenResult.Response);
					return ApiResponseFactory.Create(ResponseErrorCode.Success, authInfo);
				}
			}

			// The username is "Guest_" followed by 24 random characters from TokensUtil.
			var accountRequest = new ApiAccountRequest
			{
				Username = "Guest_" + TokensUtil.GenerateRandomString(24)
			};

			// The link list holds the single requested workspace when it is valid and is empty
			// otherwise.
			var accountCreateResult = await _accountService.CreateAccountAsync(
				project,
				AuthApiAccountType.Guest,
				ApiCreateAccountWithLinkRequest.FromAccount(accountRequest, workspace.IsValidStr() ? [workspace] : []),
				null
			);
			if (!accountCreateResult.IsApiSuccess)
			{
				throw new ApiInvalidOperationException(accountCreateResult.ErrorCode, accountCreateResult.Message);
			}

			// The new token is issued under the device label "guestAccount" for the newly created
			// account's project, id and type.
			tokenResult = await _tokenService.RefreshTokenAsync(
				"guestAccount",
				accountCreateResult.Response.Project,
				accountCreateResult.Response.AccountId,
				accountCreateResult.Response.AccountType);
			if (!tokenResult.IsApiSuccess)
			{
				throw new ApiUnauthorizedException(tokenResult.Message!);
			}			

			var authResult = ApiAuthResponse.FromCompleteAccount(accountCreateResult.Response, tokenResult.Response);
			return ApiResponseFactory.Create(ResponseErrorCode.Success, authResult);
		}

		public async Task<IApiResponse<ApiAuthResponse>> GetAuthInfoWithTokenAsync(string project, string accessToken)
		{
			// On a hit, the cached content is wrapped in a fresh Success response.
			if (_authInfoMemoryCache.TryGetValue(accessToken, out var authInfo)) return ApiResponseFactory.Create(ResponseErrorCode.Success, authInfo.Content);

			var result = await DoGetAuthInfoWithTokenAsync(project, accessToken);
			// Only successful results are cached. An Unauthorized response is re-resolved on every
			// call, and an exception propagates before anything is stored.
			if (result.IsApiSuccess) _authInfoMemoryCache.AddOrUpdate(accessToken, result.Response!);

			return result;
		}

		/// <summary>
		/// Failures from the token lookup are passed through, converted to the linked-projects
		/// response type, instead of being thrown.
		/// </summary>
		public async Task<IApiResponse<ApiAuthWithLinkedProjectsResponse>> GetAuthInfoWithLinkedProjectsAsync(string project, string accessToken)
		{
			var result = await GetAuthInfoWithTokenAsync(project, accessToken);
			if (!result.IsApiSuccess || result.Response == null)
			{
				return result.AsResponse<ApiAuthWithLinkedProjectsResponse>();
			}

			// Linked projects are found by the account's email. An empty or invalid email yields
			// an empty list.
			var linkedProjects = await GetLinkedProjectsAsync(result.Response.Email);
			var authResponse = ApiAuthWithLinkedProjectsResponse.FromAuthResponse(result.Response, linkedProjects);
			return ApiResponseFactory.Create(ResponseErrorCode.Success, authResponse);
		}

		/// <summary>
		/// A null first element signals failure, and the string carries the reason. An invalid
		/// token string is rejected before the cache is consulted.
		/// </summary>
		public async Task<(IAuthContextMetaData?, string)> ResolveMetadataAsync(string accessToken)
		{
			if (!accessToken.IsValidStr())
			{
				return (null, Translate("ApiAuthService.InvalidAccessToken"));
			}

			if (_metaDataCache.TryGetValue(accessToken, out var entry))
			{
				return (entry.Content, Translate("General.Success"));
			}

			var (metadata,message) = await DoResolveMetaDataAsync(accessToken);
			if(metadata is null)
			{
				return (null, message);
			}

			// Only non-null metadata reaches the cache, so failed resolutions are retried on each
			// call.
			_metaDataCache.AddOrUpdate(accessToken, metadata);
			return (metadata,message);
		}

		#region Login Helpers
		/// <summary>
		/// The pseudo is trimmed before lookup. An unknown account and a deactivated account
		/// produce different messages.
		/// </summary>
		private async Task<ApiCompleteAccountResponse> RequestValidAccountForStandardLoginAsync(string project, string pseudo)
        {
			var account = await _accountService.GetAccountByPseudoAsync(project,pseudo.Trim());
			if (account.IsApiSuccess)
			{
				if (account.Response!.IsActive)
				{
					return account.Response!;
                }
				throw new ApiUnauthorizedException(Translate("ApiAuthService.AccountDeactivated"));
            }
            throw new ApiUnauthorizedException(Translate("ApiAuthService.InvalidCreds"));
        }
        /// <summary>
        /// The password is checked before any token is issued, so a failed check never creates a
        /// refresh token. The caller's device label is passed through to the token service.
        /// </summary>
        private async Task<ApiAuthResponse> ValidateAccountLoginAsync(ApiCompleteAccountResponse account, string device, string password)
        {
			var checkAccount = await _accountService.CheckAccountCredentialsAsync(account.AccountId, password);
            if (!checkAccount.IsApiSuccess) throw new ApiUnauthorizedException(checkAccount.Message);

            var refreshTokenResult = await _tokenService.RefreshTokenAsync(device, account.Project, account.AccountId, account.AccountType);
            if (!refreshTokenResult.IsApiSuccess) throw new ApiUnauthorizedException(refreshTokenResult.Message);

            return ApiAuthResponse.FromCompleteAccount(account, refreshTokenResult.Response);
        }
		#endregion

		#region Token Swap Helpers
		/// <summary>
		/// Unlike the guest path, this checks that both the account and its project are active. An
		/// unresolvable token returns an Unauthorized response, while account or project problems
		/// throw.
		/// </summary>
		private async Task<IApiResponse<ApiAuthResponse>> DoGetAuthInfoWithTokenAsync(string project, string accessToken)
		{
			var tokenResult =await _tokenService.ResolveTokenAsync(accessToken);
			if (tokenResult.IsApiSuccess)
			{
				var getAccountResult = await _accountService.GetCompleteAccountAsync(tokenResult.Response.AccountId);
				if (getAccountResult.Response == null)
				{
					throw new ApiInvalidOperationException(getAccountResult.ErrorCode, getAccountResult.Message);

				}

				if (!getAccountResult.Response.IsActive)
				{
					throw new ApiUnauthorizedException(Translate("ApiAuthService.AccountDeactivated"));
				}

				var projectResult = await _projectRepository.GetProjectByIdAsync(getAccountResult.Response.ProjectId);
				// A missing project and an inactive project both produce the same
				// ProjectDeactivated error.
				if (projectResult == null || !projectResult.IsActive)
				{
					throw new ApiUnauthorizedException(Translate("ApiAuthService.ProjectDeactivated"));
				}

				var authResult = ApiAuthResponse.FromCompleteAccount(getAccountResult.Response, tokenResult.Response);
				return ApiResponseFactory.Create(ResponseErrorCode.Success,authResult);
			}

			return ApiResponseFactory.Create<ApiAuthResponse>(ResponseErrorCode.Unauthorized, Translate("ApiAuthService.InvalidAccessToken"));
		}

		/// <summary>
		/// The current account's email is used as the pseudo in the target project. Failures to
		/// resolve the current token or account return Unauthorized, while failures about the
		/// target account throw.
		/// </summary>
		public async Task<IApiResponse<ApiAuthResponse>> SwapTokenAsync(string currentProject,string currentToken, string targetProject)
		{
			var tokenResult = await _tokenService.ResolveTokenAsync(currentToken);
			if (!tokenResult.IsApiSuccess)
			{
				return ApiResponseFactory.Create<ApiAuthResponse>(ResponseErrorCode.Unauthorized, Translate("ApiAuthService.InvalidAccessToken"));
			}

			var currentAccountResult = await _accountService.GetCompleteAccountAsync(tokenResult.Response.AccountId);
			if (!currentAccountResult.IsApiSuccess)
			{
				return ApiResponseFactory.Create<ApiAuthResponse>(ResponseErrorCode.Unauthorized, Translate("ApiAuthService.InvalidAccessToken"));
			}

			var pseudo = currentAccountResult.Response.Email;
			// An account without a valid email cannot be matched in another project and is treated
			// as invalid credentials.
			if (!pseudo.IsValidStr())
			{
				throw new ApiUnauthorizedException(Translate("ApiAuthService.InvalidCreds"));
			}

			var targetAccountResult = await _accountService.GetAccountByPseudoAsync(targetProject, pseudo.Trim());
			if (!targetAccountResult.IsApiSuccess)
			{
				throw new ApiUnauthorizedException(Translate("ApiAuthService.InvalidCreds"));
			}

			var targetAccount = targetAccountResult.Response;
			if (!targetAccount.IsActive)
			{
				throw new ApiUnauthorizedException(Translate("ApiAuthService.AccountDeactivated"));
			}

			// The token is issued for the target account under the device label "tokenSwap".
			var refreshTokenResult = await _tokenService.RefreshTokenAsync(
				"tokenSwap",
				targetAccount.Project,
				targetAccount.AccountId,
				targetAccount.AccountType);
			if (!refreshTokenResult.IsApiSuccess)
			{
				throw new ApiUnauthorizedException(refreshTokenResult.Message);
			}

			var authResult = ApiAuthResponse.FromCompleteAccount(targetAccount, refreshTokenResult.Response);
			return ApiResponseFactory.Create(ResponseErrorCode.Success,authResult);
		}
		#endregion

		#region Metadata Helpers
		/// <summary>
		/// Strings recognised by TokenGenerator.IsApiKeyToken are looked up as API keys through the
		/// account service. Every other string is resolved as an access token. Both paths end in
		/// BuildMetaDataAsync with a complete account response.
		/// </summary>
		private async Task<(IAuthContextMetaData?,string)> DoResolveMetaDataAsync(string accessToken)
		{
			if (TokenGenerator.IsApiKeyToken(accessToken))
			{
				var accountProfileRes = await _accountService.GetApiKeyDetailsAsync(accessToken);
				// Both a non-Success code and a missing response count as an invalid key.
				if (accountProfileRes.ErrorCode is not ResponseErrorCode.Success || accountProfileRes.Response is null)
				{
					return (null, Translate("ApiAuthService.InvalidApiKey"));
				}

				if (!accountProfileRes.Response.IsActive)
				{
					return (null, Translate("ApiAuthService.ApiKeyDeactivated"));
				}

				var metadata = await BuildMetaDataAsync(accountProfileRes.Response);
				return (metadata, Translate("General.Success"));				
			}

			var tokenResult = await _tokenService.ResolveTokenAsync(accessToken);
			if (!tokenResult.IsApiSuccess)
			{
				return (null, tokenResult.Message);
			}

			var accountResult = await _accountService.GetCompleteAccountAsync(tokenResult.Response.AccountId);
			if (!accountResult.IsApiSuccess)
			{
				return (null, Translate("ApiAuthService.InvalidAccountSetup"));
			}

			if (!accountResult.Response.IsActive)
			{
				return (null, Translate("ApiAuthService.AccountDeactivated"));
			}

			var accountMetadata = await BuildMetaDataAsync(accountResult.Response);
			return (accountMetadata, Translate("General.Success"));
		}

		/// <summary>
		/// Linked projects are fetched while the object is built. Custom starts as null! and is
		/// assigned once the configurator has run.
		/// </summary>
		private async Task<IAuthContextMetaData> BuildMetaDataAsync(ApiCompleteAccountResponse accountResponse)
		{
			var metadata = new AuthContextMetaData
			{
				ProjectId = accountResponse.ProjectId,
				Project = accountResponse.Project,
				AccountId = accountResponse.AccountId,
				AccountType = accountResponse.AccountType,
				Permissions = accountResponse.Permissions,
				LinkedWorkspaces = accountResponse.LinkedWorkspaces,
				LinkedProjects = await GetLinkedProjectsAsync(accountResponse.Email),
				Custom = null!
			};

			// The configurator receives the full account response and supplies whatever custom
			// data it chooses.
			metadata.Custom = await AuthConfigurator.EnrichCustomMetaDataAsync(accountResponse);
			return metadata;
		}

		/// <summary>
		/// The email guard avoids calling the account service with an empty value and returns an
		/// empty collection instead.
		/// </summary>
		private async Task<IEnumerable<ApiProjectLinkResponse>> GetLinkedProjectsAsync(string email)
		{
			return email.IsValidStr()
				? await _accountService.GetLinkedProjectsByEmailAsync(email)
				: [];
		}
		#endregion
	}
}
