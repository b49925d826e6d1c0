using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class ApiPermissionRepository.
    /// Implements the <see cref="IApiPermissionRepository" />
    /// </summary>
    /// <seealso cref="IApiPermissionRepository" />
    internal class ApiPermissionRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
            : IApiPermissionRepository
    {
        /// <summary>
        /// Uses the same keyed transaction as the account repository, so a permission and its
        /// account commit together.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets the permission by account identifier asynchronous.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns>Task&lt;PermissionEntity&gt;.</returns>
        public async Task<PermissionEntity?> GetPermissionByAccountIdAsync(string accountId)
        {
            // Returns null when the account has no permission row.
            return await _transaction.QueryFirstOrDefaultAsync<PermissionEntity>("SELECT * FROM Permission WHERE AccountId = @AccountId", new { accountId });
        }

        /// <summary>
        /// Creates the permission asynchronous.
        /// </summary>
        /// <param name="permission">The permission.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreatePermissionAsync(PermissionEntity permission)
        {
            // Content is stored as one string, in whatever format the caller uses.
            var query = @"
            INSERT INTO Permission (Id, AccountId, Content, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Content, @CreatedAt, @UpdatedAt)";
            return await _transaction.ExecuteAsync(query, permission);
        }

        /// <summary>
        /// Updates the permission asynchronous.
        /// </summary>
        /// <param name="permission">The permission.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdatePermissionAsync(PermissionEntity permission)
        {
            // Matches by permission Id, not by AccountId, so the caller must first load the row to
            // learn its Id.
            var query = @"
            UPDATE Permission
            SET AccountId = @AccountId, Content = @Content, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
            // CreatedAt is not in the SET list and keeps its first value.
            return await _transaction.ExecuteAsync(query, permission);
        }

        /// <summary>
        /// Deletes the permission asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeletePermissionAsync(string id)
        {
            var query = "DELETE FROM Permission WHERE Id = @Id";
            // Returns 1 when the row existed and 0 when it did not.
            return await _transaction.ExecuteAsync(query, new { id });
        }
    }

}
