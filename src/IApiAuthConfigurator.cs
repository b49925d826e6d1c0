/*
 * Defines the host-supplied policy object for the auth library. ApiAuthFeatures lists the enabled
 * features, and AddApiAuth passes each one to ApiAuthController.GetExclusions to shape the OpenAPI
 * document. AddApiAuth registers the implementation as transient through its parameterless
 * constructor, so every resolution yields a new instance. The methods, keyed by project name and
 * account type, decide which accounts a type may target, permission maps, token lifetime and purge
 * delay.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering them
    /// changes any stored or serialized numeric values.
    /// </summary>
    public enum AuthFeatures
    {
        Projects, Workspaces, GuestUsers, 
        PseudoLogin, PseudoLoginVerifyEmail, PseudoLoginVerifyPhone,
        PhoneAuthOtpCode, EmailAuthMagicLink, EmailAuthOtpCode,
        Accounts, GuestAccount, ApiKeys, TemporaryCredentials, TokenSwap, AuthStats
    }

    public interface IApiAuthConfigurator
    {
        public IEnumerable<AuthFeatures> ApiAuthFeatures { get; }
        public ApiDefaultAccount DefaultAccount { get; }
        public TimeSpan ProjectPurgeCheckInterval { get; }
        public AuthApiAccountType[] GetTargetAccountTypesFor(string projectName, AuthApiAccountType askingAccountType);
        public bool EvaluateAccountAccess(string projectName, AuthApiAccountType askingAccountType, AuthApiAccountType targetAccountType);
        public Dictionary<AuthApiAccountType, Dictionary<string, string>> GetPermissionMap(string projectName);
        public Dictionary<string, string> GetNewAccountPermissionsForAccount(string projectName, AuthApiAccountType accountType);
        public Dictionary<string, string> EnrichPermissionContent(string json, string overrideJson, string projectName, AuthApiAccountType accountType);
        public (bool isValid, string message) IsValidPermissionPartialContent(string json, string projectName, AuthApiAccountType accountType);
        public Task<IApiResponseMessage> ValidateAccountEmailAsync(string projectName, string email);
        public Task<object> EnrichCustomMetaDataAsync(ApiCompleteAccountResponse accountResponse);
        public int GetTokenExpiryMinutes(string projectName, AuthApiAccountType accountType);
        public TimeSpan GetProjectPurgeDelay(string projectName);
        public Task SetupDefaultAccountAsync(IServiceProvider services);
    }
}
