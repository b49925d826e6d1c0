using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class PermissionEntity
    /// </summary>
    internal class PermissionEntity()
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the account id.
        /// </summary>
        /// <value>The account id.</value>
        public string AccountId { get; set; }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>The content.</value>
        public string Content { get; set; }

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
    /// Interface IApiPermissionRepository
    /// </summary>
    internal interface IApiPermissionRepository
    {
        /// <summary>
        /// Only the first matching row is returned, so if an account has several permission rows
        /// the rest are not seen here.
        /// </summary>
        Task<PermissionEntity?> GetPermissionByAccountIdAsync(string accountId);
        Task<int> CreatePermissionAsync(PermissionEntity permission);
        Task<int> UpdatePermissionAsync(PermissionEntity permission);
        Task<int> DeletePermissionAsync(string id);
    }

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
