using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class ApiWorkspaceLinkRepository.
    /// Implements the <see cref="IApiWorkspaceLinkRepository" />
    /// </summary>
    /// <seealso cref="IApiWorkspaceLinkRepository" />
    internal class ApiWorkspaceLinkRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
            : IApiWorkspaceLinkRepository
    {
        /// <summary>
        /// Shares the keyed unit-of-work transaction with the other repositories, so links and the
        /// accounts they reference can be written in one commit.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets the workspace link by identifier asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;WorkspaceLinkEntity&gt;.</returns>
        public async Task<WorkspaceLinkEntity?> GetWorkspaceLinkByIdAsync(string id)
        {
            // The inner join on Workspace fills WorkspaceName; a link whose workspace row is
            // missing comes back as null.
            var query = @"
            SELECT wl.*, w.Name AS WorkspaceName
            FROM WorkspaceLink wl
            JOIN Workspace w ON wl.WorkspaceId = w.Id
            WHERE wl.Id = @Id";
            return await _transaction.QueryFirstOrDefaultAsync<WorkspaceLinkEntity>(query, new { id });
        }

        /// <summary>
        /// Gets the workspace links by workspace identifier asynchronous.
        /// </summary>
        /// <param name="workspaceId">The workspace identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;WorkspaceLinkEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByWorkspaceIdAsync(string workspaceId)
        {
            // Lists every account link for a workspace, each carrying the workspace name from the
            // join.
            var query = @"
            SELECT wl.*, w.Name AS WorkspaceName
            FROM WorkspaceLink wl
            JOIN Workspace w ON wl.WorkspaceId = w.Id
            WHERE wl.WorkspaceId = @WorkspaceId";
            // Returns an empty sequence, not null, when the workspace has no links.
            return await _transaction.QueryAsync<WorkspaceLinkEntity>(query, new { workspaceId });
        }

        /// <summary>
        /// Gets the workspace links by account identifier asynchronous.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;WorkspaceLinkEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByAccountIdAsync(string accountId)
        {
            // Lists every workspace an account belongs to, again dropping links whose workspace
            // row no longer exists.
            var query = @"
            SELECT wl.*, w.Name AS WorkspaceName
            FROM WorkspaceLink wl
            JOIN Workspace w ON wl.WorkspaceId = w.Id
            WHERE wl.AccountId = @AccountId";
            return await _transaction.QueryAsync<WorkspaceLinkEntity>(query, new { accountId });
        }

        /// <summary>
        /// Creates the workspace link asynchronous.
        /// </summary>
        /// <param name="workspaceLink">The workspace link.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateWorkspaceLinkAsync(WorkspaceLinkEntity workspaceLink)
        {
            // WorkspaceName is filled only by the join on read and is not a column here, so any
            // value set on the entity is ignored.
            var query = @"
            INSERT INTO WorkspaceLink (Id, WorkspaceId, AccountId, CreatedAt, UpdatedAt)
            VALUES (@Id, @WorkspaceId, @AccountId, @CreatedAt, @UpdatedAt)";
            // Nothing in this insert stops the same account and workspace pair from being linked
            // twice unless the table does.
            return await _transaction.ExecuteAsync(query, workspaceLink);
        }

        /// <summary>
        /// Deletes the workspace link asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeleteWorkspaceLinkAsync(string id)
        {
            // Removes one link by its own Id; neither the account nor the workspace is touched.
            var query = "DELETE FROM WorkspaceLink WHERE Id = @Id";
            return await _transaction.ExecuteAsync(query, new { id });
        }
    }

}
