/*
 * Reads and writes Account rows with Dapper calls on one injected transaction, so every query here
 * runs inside the unit of work that supplied the keyed "ApiAuthUnitOfWorkTransaction", and this
 * class never commits or rolls it back. Reads use an inner join to Project, so an account whose
 * ProjectId has no Project row is not returned. Writes return the affected row count from
 * ExecuteAsync, not the entity.
 */
using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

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
        /// Held but never disposed or committed here; whoever owns the unit of work decides when it
        /// ends.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets all accounts asynchronous.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;AccountEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<AccountEntity>> GetAllAccountsAsync(string projectId)
        {
            // The ProjectName alias lets Dapper map the joined project name onto the entity by
            // column name.
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.ProjectId = @ProjectId";
            // Dapper binds the anonymous property projectId to @ProjectId by name; no matching
            // rows gives an empty sequence, not null.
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
            // Yields null when no row has this Id.
            return await _transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { id });
        }

        /// <summary>
        /// Creates the account asynchronous.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateAccountAsync(AccountEntity account)
        {
            var query = @"
            INSERT INTO Account (Id, ProjectId, ApiKey, Username, Email, PhoneNumber, AccountType, IsActive, CreatedAt, UpdatedAt)
            VALUES (@Id, @ProjectId, @ApiKey, @Username, @Email, @PhoneNumber, @AccountType, @IsActive, @CreatedAt, @UpdatedAt)";
            // The whole entity is the parameter object, so each @name must match an AccountEntity
            // property; Id and CreatedAt come from the caller.
            return await _transaction.ExecuteAsync(query, account);
        }

        /// <summary>
        /// Updates the account asynchronous.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdateAccountAsync(AccountEntity account)
        {
            var query = @"
            UPDATE Account
            SET ProjectId = @ProjectId, ApiKey = @ApiKey, Username = @Username, Email = @Email, PhoneNumber = @PhoneNumber, AccountType = @AccountType, IsActive = @IsActive, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
            // CreatedAt is left out of SET, so it keeps its inserted value; a result of 0 means no
            // row had that Id.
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
            // An unknown Id gives 0 rather than an exception.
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
            // One input is compared against four columns, so a value equal to one account's
            // username and another's email matches both; only the first row the database returns
            // is mapped.
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.ProjectId = @ProjectId AND (a.Username = @Pseudo OR a.Email = @Pseudo OR a.PhoneNumber = @Pseudo OR a.ApiKey = @Pseudo)";
            return await _transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, new { projectId, pseudo });
        }

        /// <summary>
        /// Checks the account exist asynchronous.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        public async Task<bool> CheckAccountExistAsync(AccountEntity account)
        {
            var query = @"
            SELECT a.*, p.Name AS ProjectName
            FROM Account a
            JOIN Project p ON a.ProjectId = p.Id
            WHERE a.ProjectId = @ProjectId AND (a.Username = @Username OR a.Email = @Email OR a.PhoneNumber = @PhoneNumber OR a.ApiKey = @ApiKey)";
            // A hit on any one of the four fields within the same project counts as existing: for
            // example, a new username with an already used email returns true. Under SQL equality
            // a null field never matches, so a null PhoneNumber cannot cause a hit.
            var fetchedAccount = await _transaction.QueryFirstOrDefaultAsync<AccountEntity>(query, account);
            return fetchedAccount != null;
        }
    }
}
