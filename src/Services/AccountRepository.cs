using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class AccountEntity
    /// </summary>
    internal class AccountEntity()
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the project id.
        /// </summary>
        /// <value>The project id.</value>
        public string ProjectId { get; set; }

        /// <summary>
        /// Gets or sets the project name.
        /// </summary>
        /// <value>The project name.</value>
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the API key.
        /// </summary>
        /// <value>The API key.</value>
        public string? ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>The email.</value>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the phone number.
        /// </summary>
        /// <value>The phone number.</value>
        public string? PhoneNumber { get; set; }

        /// <summary>
        /// Gets or sets the type of the account.
        /// </summary>
        /// <value>The type of the account.</value>
        public string AccountType { get; set; } = "Standard";

        /// <summary>
        /// Gets or sets the is active.
        /// </summary>
        /// <value>The is active.</value>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the updated at.
        /// </summary>
        /// <value>The updated at.</value>
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Interface IApiAccountRepository
    /// </summary>
    internal interface IApiAccountRepository
    {
        /// <summary>
        /// Every lookup here is scoped to one project except GetAccountByIdAsync and
        /// DeleteAccountAsync, which match on Id alone.
        /// </summary>
        Task<IEnumerable<AccountEntity>> GetAllAccountsAsync(string projectId);
        Task<AccountEntity?> GetAccountByIdAsync(string id);
        /// <summary>
        /// The pseudo is matched against username, email, phone number and API key, so one value
        /// can log in by any of them.
        /// </summary>
        Task<AccountEntity?> GetAccountByPseudoAsync(string projectId, string pseudo);
        /// <summary>
        /// True when any row in the same project shares the username, email, phone number or API
        /// key of the given account.
        /// </summary>
        Task<bool> CheckAccountExistAsync(AccountEntity account);
        Task<int> CreateAccountAsync(AccountEntity account);
        Task<int> UpdateAccountAsync(AccountEntity account);
        Task<int> DeleteAccountAsync(string id);
    }

    /// <summary>
    /// Class ApiAccountRepository.
    /// Implements the <see cref="IApiAccountRepository" />
    /// </summary>
    /// <seealso cref="IApiAccountRepository" />
    internal class ApiAccountRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
            : IApiAccountRepository
    {
        /// <summary>
        /// Every call runs on this shared keyed transaction, so nothing written here is visible
        /// outside it until the unit of work commits it.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets all accounts asynchronous.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;AccountEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<AccountEntity>> GetAllAccountsAsync(string projectId)
        {
            // The inner join means an account whose ProjectId has no Project row is left out of
            // the result.
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.ProjectId = @ProjectId";
            // Dapper matches the anonymous member projectId to @ProjectId without regard to case,
            // which is also how the other calls bind their parameters.
            return await _transaction.QueryAsync<AccountEntity>(query, new { projectId });
        }

        /// <summary>
        /// Gets the account by identifier asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;AccountEntity&gt;.</returns>
        public async Task<AccountEntity?> GetAccountByIdAsync(string id)
        {
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.Id = @Id";
            // Returns null both when no account has this Id and when its project row is missing,
            // because of the inner join.
            return await _transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { id });
        }

        /// <summary>
        /// Creates the account asynchronous.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateAccountAsync(AccountEntity account)
        {
            // CreatedAt and the other columns come from the entity, so the caller must set Id and
            // both timestamps first; AccountType falls back to "Standard" only if the caller
            // leaves it unset.
            var query = @"
            INSERT INTO Account (Id, ProjectId, ApiKey, Username, Email, PhoneNumber, AccountType, IsActive, CreatedAt, UpdatedAt)
            VALUES (@Id, @ProjectId, @ApiKey, @Username, @Email, @PhoneNumber, @AccountType, @IsActive, @CreatedAt, @UpdatedAt)";
            // Returns the number of rows inserted, which is 1 on success; a duplicate key or
            // constraint failure throws instead.
            return await _transaction.ExecuteAsync(query, account);
        }

        /// <summary>
        /// Updates the account asynchronous.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdateAccountAsync(AccountEntity account)
        {
            // CreatedAt is left out of the SET list, so it keeps its first value while UpdatedAt
            // takes whatever the caller passes.
            var query = @"
            UPDATE Account
            SET ProjectId = @ProjectId, ApiKey = @ApiKey, Username = @Username, Email = @Email, PhoneNumber = @PhoneNumber, AccountType = @AccountType, IsActive = @IsActive, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
            // Returns 0 when no account has this Id, so callers can tell a missing row from an
            // update.
            return await _transaction.ExecuteAsync(query, account);
        }

        /// <summary>
        /// Deletes the account asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeleteAccountAsync(string id)
        {
            var query = "DELETE FROM Account WHERE Id = @Id";
            // Only the Account row is removed; credentials, permissions, tokens and workspace
            // links that point to it are not touched by this call.
            return await _transaction.ExecuteAsync(query, new { id });
        }

        /// <summary>
        /// Gets the account by pseudo asynchronous.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <param name="pseudo">The pseudo.</param>
        /// <returns>Task&lt;System.Nullable&lt;AccountEntity&gt;&gt;.</returns>
        public async Task<AccountEntity?> GetAccountByPseudoAsync(string projectId, string pseudo)
        {
            // With OR across four columns, if a value is the username of one account and the email
            // of another, only the first row the database returns comes back.
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.ProjectId = @ProjectId AND (a.Username = @Pseudo OR a.Email = @Pseudo OR a.PhoneNumber = @Pseudo OR a.ApiKey = @Pseudo)";
            // A null PhoneNumber or ApiKey column never equals @Pseudo in SQL, so such accounts
            // can only be found through the fields they do have.
            return await _transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { projectId, pseudo });
        }

        /// <summary>
        /// Checks the account exist asynchronous.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        public async Task<bool> CheckAccountExistAsync(AccountEntity account)
        {
            // The SQL returns full rows, but only whether any row came back is used.
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.ProjectId = @ProjectId AND (a.Username = @Username OR a.Email = @Email OR a.PhoneNumber = @PhoneNumber OR a.ApiKey = @ApiKey)";
            // The entity itself is the parameter object, so its ProjectId, Username, Email,
            // PhoneNumber and ApiKey properties fill the matching placeholders.
            var fetchedAccount = await _transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, account);
            // A null PhoneNumber or ApiKey on the given account compares to NULL in SQL and
            // matches nothing, so only the fields that are set are checked.
            return fetchedAccount != null;
        }
    }
}
