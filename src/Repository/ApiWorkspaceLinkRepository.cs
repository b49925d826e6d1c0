/*
 * Reads, creates and deletes WorkspaceLink rows, which tie an account to a workspace. Reads join
 * Workspace so each link carries its workspace's name and active flag. The list queries also carry
 * the description and accept any number of ids through an IN clause built by
 * SqlExtensions.BuildInClause. Batch inserts hand rows to BulkInsertHelper inside one WriteAsync
 * call.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Extensions;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiWorkspaceLinkRepository : IApiWorkspaceLinkRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        /// <summary>
        /// Takes the unit of work registered under the "ApiAuthUnitOfWork" key.
        /// </summary>
        public ApiWorkspaceLinkRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// The inner JOIN drops a link whose workspace row is missing, so such a link reads as
        /// null. This query does not select the workspace description, unlike the list queries
        /// below.
        /// </summary>
        public async Task<WorkspaceLinkEntity?> GetWorkspaceLinkByIdAsync(string id)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                var query = @"
                SELECT wl.*, w.Name AS WorkspaceName, w.IsActive AS WorkspaceIsActive
                FROM WorkspaceLink wl
                JOIN Workspace w ON wl.WorkspaceId = w.Id
                WHERE wl.Id = @Id";
                return await transaction.QueryFirstOrDefaultAsync<WorkspaceLinkEntity?>(query, new { Id = id });
            });
        }

        /// <summary>
        /// The params array lets callers pass one id or many. The IN clause text and its matching
        /// parameters come from BuildInClause as a pair and must be used together.
        /// </summary>
        public async Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByWorkspaceIdAsync(params string[] workspaceIds)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                var (inClause, parameters) = SqlExtensions.BuildInClause(workspaceIds);
                var query = $@"
                    SELECT wl.*, w.Name AS WorkspaceName, w.Description AS WorkspaceDescription, w.IsActive AS WorkspaceIsActive
                    FROM WorkspaceLink wl
                    JOIN Workspace w ON wl.WorkspaceId = w.Id
                    WHERE wl.WorkspaceId IN ({inClause})";
                return await transaction.QueryAsync<WorkspaceLinkEntity>(query, parameters);
            });
        }

        /// <summary>
        /// Same shape as the workspace lookup, but it filters on the account column, so it returns
        /// every link of the given accounts.
        /// </summary>
        public async Task<IEnumerable<WorkspaceLinkEntity>> GetWorkspaceLinksByAccountIdAsync(params string[] accountIds)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                var (inClause, parameters) = SqlExtensions.BuildInClause(accountIds);
                var query = $@"
                SELECT wl.*, w.Name AS WorkspaceName, w.Description AS WorkspaceDescription, w.IsActive AS WorkspaceIsActive
                FROM WorkspaceLink wl
                JOIN Workspace w ON wl.WorkspaceId = w.Id
                WHERE wl.AccountId IN ({inClause})";
                return await transaction.QueryAsync<WorkspaceLinkEntity>(query, parameters);
            });
        }

        /// <summary>
        /// Inserts one link with its properties bound by name, and returns the affected-row count.
        /// </summary>
        public async Task<int> CreateWorkspaceLinkAsync(WorkspaceLinkEntity workspaceLink)
        {
            var query = @"
            INSERT INTO WorkspaceLink (Id, WorkspaceId, AccountId, CreatedAt, UpdatedAt)
            VALUES (@Id, @WorkspaceId, @AccountId, @CreatedAt, @UpdatedAt)";
            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, workspaceLink);
            });
        }

        /// <summary>
        /// All chunks run inside a single WriteAsync transaction. The result is the total rows
        /// inserted over all chunks.
        /// </summary>
        public async Task<int> BatchCreateWorkspaceLinkAsync(IEnumerable<WorkspaceLinkEntity> workspaceLinks)
        {
            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await BulkInsertHelper.ExecuteMultiRowInsertAsync(
                    transaction,
                    "WorkspaceLink",
                    new[] { "Id", "WorkspaceId", "AccountId", "CreatedAt", "UpdatedAt" },
                    workspaceLinks,
                    (w, i, p) =>
                    {
                        // Parameter names must be exactly the column name, an underscore and the
                        // row index, because BulkInsertHelper writes its placeholders in that
                        // form. The index restarts at 0 in each chunk.
                        p.Add($"Id_{i}", w.Id);
                        p.Add($"WorkspaceId_{i}", w.WorkspaceId);
                        p.Add($"AccountId_{i}", w.AccountId);
                        p.Add($"CreatedAt_{i}", w.CreatedAt);
                        p.Add($"UpdatedAt_{i}", w.UpdatedAt);
                    }
                );
            });
        }

        /// <summary>
        /// Returns 0 when no link has the id.
        /// </summary>
        public async Task<int> DeleteWorkspaceLinkAsync(string id)
        {
            var query = "DELETE FROM WorkspaceLink WHERE Id = @Id";
            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, new { Id = id });
            });
        }
    }
}
