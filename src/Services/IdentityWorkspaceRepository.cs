using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class ApiWorkspaceRepository.
    /// Implements the <see cref="IApiWorkspaceRepository" />
    /// </summary>
    /// <seealso cref="IApiWorkspaceRepository" />
    internal class ApiWorkspaceRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
            : IApiWorkspaceRepository
    {
        /// <summary>
        /// Uses the shared unit-of-work transaction, so a workspace and its links can be created in
        /// one commit.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets all workspaces asynchronous.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;WorkspaceEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<WorkspaceEntity>> GetAllWorkspacesAsync(string projectId)
        {
            // Returns inactive workspaces as well; IsActive is not filtered here.
            return await _transaction.QueryAsync<WorkspaceEntity>("SELECT * FROM Workspace WHERE ProjectId = @ProjectId", new { projectId });
        }

        /// <summary>
        /// Gets the workspace by identifier asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;WorkspaceEntity&gt;.</returns>
        public async Task<WorkspaceEntity?> GetWorkspaceByIdAsync(string id)
        {
            // Returns null when no workspace has this Id, whatever its project.
            return await _transaction.QueryFirstOrDefaultAsync<WorkspaceEntity>("SELECT * FROM Workspace WHERE Id = @Id", new { id });
        }

        /// <summary>
        /// Gets the workspace by name asynchronous.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <param name="name">The name.</param>
        /// <returns>Task&lt;WorkspaceEntity&gt;.</returns>
        public async Task<WorkspaceEntity?> GetWorkspaceByNameAsync(string projectId, string name)
        {
            // Returns only the first match when a project holds more than one workspace of this
            // name.
            return await _transaction.QueryFirstOrDefaultAsync<WorkspaceEntity>("SELECT * FROM Workspace WHERE Name = @Name AND ProjectId = @ProjectId", new { name, projectId });
        }

        /// <summary>
        /// Creates the workspace asynchronous.
        /// </summary>
        /// <param name="workspace">The workspace.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateWorkspaceAsync(WorkspaceEntity workspace)
        {
            // Id, ProjectId and both timestamps must be set by the caller before the insert.
            var query = "INSERT INTO Workspace (Id, ProjectId, Name, Description, IsActive, CreatedAt, UpdatedAt) VALUES (@Id, @ProjectId, @Name, @Description, @IsActive, @CreatedAt, @UpdatedAt)";
            return await _transaction.ExecuteAsync(query, workspace);
        }

        /// <summary>
        /// Updates the workspace asynchronous.
        /// </summary>
        /// <param name="workspace">The workspace.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdateWorkspaceAsync(WorkspaceEntity workspace)
        {
            // ProjectId is in the SET list, so an update can move a workspace to another project;
            // CreatedAt keeps its first value.
            var query = "UPDATE Workspace SET ProjectId = @ProjectId, Name = @Name, Description = @Description, IsActive = @IsActive, UpdatedAt = @UpdatedAt WHERE Id = @Id";
            return await _transaction.ExecuteAsync(query, workspace);
        }

        /// <summary>
        /// Deletes the workspace asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeleteWorkspaceAsync(string id)
        {
            // Only the Workspace row is removed; link lookups join on Workspace, so links still
            // pointing to it no longer appear.
            return await _transaction.ExecuteAsync("DELETE FROM Workspace WHERE Id = @Id", new { id });
        }
    }

}
