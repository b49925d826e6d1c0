/*
 * Declares the asynchronous store of AccessTokenEntity records: a lookup by token value, a listing
 * by account id, and create, update and delete calls that each return an int.
 */
using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiAccessTokenRepository
/// </summary>
internal interface IApiAccessTokenRepository
{
    Task<AccessTokenEntity> GetAccessTokenByTokenAsync(string token);
    Task<IEnumerable<AccessTokenEntity>> GetAccessTokensByAccountIdAsync(string accountId);
    Task<int> CreateAccessTokenAsync(AccessTokenEntity accessToken);
    Task<int> UpdateAccessTokenAsync(AccessTokenEntity accessToken);
    Task<int> DeleteAccessTokenAsync(string id);
    Task<int> DeleteAccessTokenByAccountIdAsync(string accountId);
}
