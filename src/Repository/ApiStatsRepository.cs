/*
 * Builds a per-project summary of account and workspace counts from one SQL query run through the
 * keyed unit of work's read path. The query computes account totals per project and distinct
 * linked accounts per workspace, then lists every project joined to its workspaces. Dapper splits
 * each row into a project part and a workspace part, and a dictionary keyed by ProjectId folds the
 * repeated project rows into one entry that collects its workspaces.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using Jalvavik.Core.Extensions;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiStatsRepository : IApiStatsRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        /// <summary>
        /// Receives the unit of work registered under the "ApiAuthUnitOfWork" key, so it uses the
        /// same keyed instance as the other repositories here.
        /// </summary>
        public ApiStatsRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }
        /// <summary>
        /// Returns every project, including ones with no workspaces, each holding its workspace
        /// list and counts.
        /// </summary>
        public async Task<ApiStatsEntity> ApiGetCountsAsync()
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                // ProjectAccounts counts Account rows per project, while WorkspaceAccounts counts
                // distinct accounts per workspace from WorkspaceLink. The LEFT JOINs keep projects
                // with no workspaces or accounts, and COALESCE turns their missing counts into 0.
                // WorkspaceId must stay the first workspace column because the split below starts
                // there.
                var sql = @"
                    WITH ProjectAccounts AS (
                        SELECT
                            ProjectId,
                            COUNT(*) AS AccountCount
                        FROM
                            Account
                        GROUP BY
                            ProjectId
                    ),
                    WorkspaceAccounts AS (
                        SELECT
                            wl.WorkspaceId,
                            COUNT(DISTINCT wl.AccountId) AS AccountCount
                        FROM
                            WorkspaceLink wl
                        GROUP BY
                            wl.WorkspaceId
                    )
                    SELECT
                        p.Id AS ProjectId,
                        p.Name AS ProjectName,
                        p.IsActive AS ProjectIsActive,
                        COALESCE(pa.AccountCount, 0) AS ProjectAccountCount,
                        w.Id AS WorkspaceId,
                        w.Name AS WorkspaceName,
                        w.IsActive AS WorkspaceIsActive,
                        COALESCE(wa.AccountCount, 0) AS WorkspaceAccountCount
                    FROM
                        Project p
                    LEFT JOIN
                        Workspace w ON w.ProjectId = p.Id
                    LEFT JOIN
                        ProjectAccounts pa ON pa.ProjectId = p.Id
                    LEFT JOIN
                        WorkspaceAccounts wa ON wa.WorkspaceId = w.Id
                    GROUP BY
                        p.Id, p.Name, p.IsActive, pa.AccountCount, w.Id, w.Name, w.IsActive, wa.AccountCount
                    ORDER BY
                        p.Name, w.Name
                ";

                // The mapping lambda runs once per row, so this dictionary is what lets the
                // repeated project rows share one entry.
                var projectDictionary = new Dictionary<string, ApiProjectStatsEntity>();

                // Map the result sets
                await transaction.QueryAsync<ApiProjectStatsEntity, ApiWorkspaceStatsEntity, ApiProjectStatsEntity>(
                    sql,
                    (project, workspace) =>
                    {
                        // Example: project P with workspaces W1 and W2 yields two rows. The first
                        // row stores P with a new list, and both rows then add their workspace,
                        // giving one P with two workspaces.
                        if (!projectDictionary.TryGetValue(project.ProjectId, out var projectEntry))
                        {
                            projectEntry = project;
                            projectEntry.Workspaces = new List<ApiWorkspaceStatsEntity>();
                            projectDictionary.Add(projectEntry.ProjectId, projectEntry);
                        }

                        // A project with no workspace still returns one row through the LEFT JOIN,
                        // with null workspace columns. This guard skips that row's workspace, so
                        // the project keeps an empty list.
                        if (workspace != null && workspace.WorkspaceId.IsValidStr())
                        {
                            projectEntry.Workspaces.Add(workspace);
                        }

                        return projectEntry;
                    },
                    splitOn: "WorkspaceId"
                );

                return new ApiStatsEntity{Projects=projectDictionary.Values.ToList()};
            });
        }
    }
}
