/*
 * Keeps the ProjectPurge records that schedule and track the deletion of a whole project, and
 * performs that deletion across the auth tables. Pending purges are found per project or in bulk
 * once PurgeAt has passed. UpdatePurgeAsync records their progress: status, attempts, last error
 * and completion time. DeleteProjectDataAsync removes the project with its accounts, workspaces
 * and everything tied to them. Every statement runs on the transaction that the keyed
 * "ApiAuthUnitOfWork" passes to its callback. The literal status "pending" is the value both
 * pending lookups filter on.
 */
using Dapper;
using Dapper.Transaction;
using Jalvavik.Api.Auth.Identity.Entity;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiProjectPurgeRepository : IApiProjectPurgeRepository
    {
        /// <summary>
        /// Used only by GetProjectAccountIdsAsync. The delete statements below repeat the same
        /// subquery inline.
        /// </summary>
        private const string ProjectAccountIds = "SELECT Id FROM Account WHERE ProjectId = @ProjectId";

        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        public ApiProjectPurgeRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Has no ORDER BY, so if a project has more than one pending row, which one comes back is
        /// up to the database. A project with none yields null.
        /// </summary>
        public async Task<ProjectPurgeEntity?> GetPendingPurgeAsync(string projectId)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryFirstOrDefaultAsync<ProjectPurgeEntity>(
                    "SELECT * FROM ProjectPurge WHERE ProjectId = @ProjectId AND Status = @Status",
                    new { ProjectId = projectId, Status = "pending" });
            });
        }

        /// <summary>
        /// Sorts by RequestedAt newest first and keeps one row, whatever its status, so a finished
        /// or failed purge can be returned.
        /// </summary>
        public async Task<ProjectPurgeEntity?> GetLatestPurgeAsync(string projectId)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryFirstOrDefaultAsync<ProjectPurgeEntity>(
                    "SELECT * FROM ProjectPurge WHERE ProjectId = @ProjectId ORDER BY RequestedAt DESC LIMIT 1",
                    new { ProjectId = projectId });
            });
        }

        /// <summary>
        /// Returns pending purges oldest-due first, at most limit of them. For example, with limit
        /// 10 and 25 overdue rows, the 10 with the earliest PurgeAt come back. A row whose PurgeAt
        /// equals now counts as due.
        /// </summary>
        public async Task<IEnumerable<ProjectPurgeEntity>> GetDuePurgesAsync(DateTime now, int limit)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryAsync<ProjectPurgeEntity>(
                    "SELECT * FROM ProjectPurge WHERE Status = @Status AND PurgeAt <= @Now ORDER BY PurgeAt LIMIT @Limit",
                    new { Status = "pending", Now = now, Limit = limit });
            });
        }

        public async Task<IReadOnlyList<string>> GetProjectAccountIdsAsync(string projectId)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                var ids = await transaction.QueryAsync<string>(
                    ProjectAccountIds,
                    new { ProjectId = projectId });
                // Materializing into a List gives the IReadOnlyList the method promises and ends
                // enumeration inside the callback.
                return ids.ToList();
            });
        }

        public async Task<int> CreatePurgeAsync(ProjectPurgeEntity purge)
        {
            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(@"
INSERT INTO ProjectPurge (Id, ProjectId, ProjectName, Status, RequestedByAccountId, RequestedAt, PurgeAt, WasActive, Attempts, LastError, CompletedAt, UpdatedAt)
VALUES (@Id, @ProjectId, @ProjectName, @Status, @RequestedByAccountId, @RequestedAt, @PurgeAt, @WasActive, @Attempts, @LastError, @CompletedAt, @UpdatedAt)",
                    purge);
            }, false);
        }

        /// <summary>
        /// Only the tracking columns change. ProjectId, PurgeAt, RequestedAt and the requester stay
        /// as CreatePurgeAsync wrote them.
        /// </summary>
        public async Task<int> UpdatePurgeAsync(ProjectPurgeEntity purge)
        {
            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(@"
UPDATE ProjectPurge
SET Status = @Status, Attempts = @Attempts, LastError = @LastError, CompletedAt = @CompletedAt, UpdatedAt = @UpdatedAt
WHERE Id = @Id",
                    purge);
            }, false);
        }

        /// <summary>
        /// All statements run one after another on the single transaction handed to this callback.
        /// The true is returned only because WriteAsync needs a result.
        /// </summary>
        public async Task DeleteProjectDataAsync(string projectId)
        {
            await _unitOfWork.WriteAsync(async (transaction) =>
            {
                foreach (var query in _deleteProjectDataQueries)
                    await transaction.ExecuteAsync(query, new { ProjectId = projectId });
                return true;
            }, false);
        }

        /// <summary>
        /// The order matters. Each statement before the Account delete finds its rows through
        /// Account.ProjectId, so deleting accounts earlier would make those subqueries match
        /// nothing and leave tokens, credentials, permissions and links behind. Workspace links go
        /// before workspaces for the same reason, and Project goes last.
        /// </summary>
        private static readonly string[] _deleteProjectDataQueries =
        [
            "DELETE FROM AccessToken WHERE AccountId IN (SELECT Id FROM Account WHERE ProjectId = @ProjectId)",
            "DELETE FROM TemporaryCredential WHERE AccountId IN (SELECT Id FROM Account WHERE ProjectId = @ProjectId)",
            "DELETE FROM Credential WHERE AccountId IN (SELECT Id FROM Account WHERE ProjectId = @ProjectId)",
            "DELETE FROM Permission WHERE AccountId IN (SELECT Id FROM Account WHERE ProjectId = @ProjectId)",
            "DELETE FROM WorkspaceLink WHERE AccountId IN (SELECT Id FROM Account WHERE ProjectId = @ProjectId) OR WorkspaceId IN (SELECT Id FROM Workspace WHERE ProjectId = @ProjectId)",
            "DELETE FROM Workspace WHERE ProjectId = @ProjectId",
            "DELETE FROM Account WHERE ProjectId = @ProjectId",
            "DELETE FROM Project WHERE Id = @ProjectId"
        ];
    }
}
