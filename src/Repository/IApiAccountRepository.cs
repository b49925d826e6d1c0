using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Entity;

namespace Jalvavik.Api.Auth.Identity.Repository;

/// <summary>
/// Interface IApiAccountRepository
/// </summary>
internal interface IApiAccountRepository
{
    /// <summary>
    /// Every lookup here is scoped to one project except GetAccountByIdAsync and
    /// DeleteAccountAsync, which match on Id alone.
    /// </summary>
    Task<IEnumerable<AccountWithLinksEntity>> GetAllAccountsWithLinksAsync(string projectId, AuthApiAccountType[] accountTypes, string[] workspaces);
    /// <summary>
    /// Matches on Id alone, like GetAccountByIdAsync, and fills the account's workspace links.
    /// </summary>
    Task<AccountWithLinksEntity> GetAccountByIdWithLinkAsync(string id);
    Task<AccountEntity> GetAccountByIdAsync(string id);
    /// <summary>
    /// The pseudo is matched against username, email, phone number and API key, so one value
    /// can log in by any of them.
    /// </summary>
    Task<AccountEntity> GetAccountByPseudoAsync(string projectId, string pseudo);
    /// <summary>
    /// True when any row in the same project shares the username, email, phone number or API
    /// key of the given account.
    /// </summary>
    Task<bool> CheckAccountExistAsync(AccountEntity account);
    /// <summary>
    /// Returns which of the given composite ids (see AccountEntityExtensions.BuildCompositeId)
    /// already belong to an account of the project.
    /// </summary>
    Task<HashSet<string>> GetExistingAccountCompositeIdsAsync(string projectId, IEnumerable<string> compositeIds);
    Task<int> CreateAccountAsync(AccountEntity account);
    Task<int> BatchCreateAccountsAsync(IEnumerable<AccountEntity> accounts);
    Task<int> UpdateAccountAsync(AccountEntity account);
    Task<int> DeleteAccountAsync(string id);
}
