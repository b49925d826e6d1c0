/*
 * Declares the asynchronous store of an account's CredentialEntity records: a listing by account
 * id, single and batch creation, update, and deletion by record id or by account id.
 */
using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiCredentialRepository
/// </summary>
internal interface IApiCredentialRepository
{
    Task<IEnumerable<CredentialEntity>> GetAllCredentialsAsync(string accountId);
    Task<int> CreateCredentialAsync(CredentialEntity credential);
    Task<int> BatchCreateCredentialAsync(IEnumerable<CredentialEntity> credentials);
    Task<int> UpdateCredentialAsync(CredentialEntity credential);
    Task<int> DeleteCredentialAsync(string id);
    Task<int> DeleteCredentialByAccountIdAsync(string accountId);
}
