using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Temporary credentials of an account, each with its own label, salted password and optional expiry.
/// </summary>
internal interface IApiTemporaryCredentialRepository
{
    Task<IEnumerable<TemporaryCredentialEntity>> GetAllByAccountIdAsync(string accountId);
    Task<TemporaryCredentialEntity?> GetByIdAsync(string id);
    Task<int> CreateAsync(TemporaryCredentialEntity entity);
    Task<int> DeleteByIdAsync(string id);
    Task<int> DeleteByAccountIdAsync(string accountId);
}
