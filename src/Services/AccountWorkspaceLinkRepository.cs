using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class WorkspaceLinkEntity
    /// </summary>
    internal class WorkspaceLinkEntity()
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the workspace id.
        /// </summary>
        /// <value>The workspace id.</value>
        public string WorkspaceId { get; set; }

        /// <summary>
        /// Gets or sets the name of the workspace.
        /// </summary>
        /// <value>The name of the workspace.</value>
        public string WorkspaceName { get; set; }

        /// <summary>
        /// Gets or sets the account id.
        /// </summary>
        /// <value>The account id.</value>
        public string AccountId { get; set; }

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
    /// Interface IApiWorkspaceLinkRepository
    /// </summary>
    internal interface IApiWorkspaceLinkRepository
    {
        /// <summary>
        /// GetWorkspaceLinkByIdAsync is public on the class but not part of this interface, so
        /// callers that hold only the interface cannot reach it.
        /// </summary>
        Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByWorkspaceIdAsync(string workspaceId);
        Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByAccountIdAsync(string accountId);
        Task<int> CreateWorkspaceLinkAsync(WorkspaceLinkEntity workspaceLink);
        Task<int> DeleteWorkspaceLinkAsync(string id);
    }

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
