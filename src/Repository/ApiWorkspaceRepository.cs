/*
 * Reads workspaces by project, id or name within a project, and creates, updates and deletes them.
 * Reads go through the keyed unit of work's ReadAsync and writes through WriteAsync. Dapper maps
 * columns to WorkspaceEntity properties by name.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiWorkspaceRepository : IApiWorkspaceRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        /// <summary>
        /// Takes the unit of work registered under the "ApiAuthUnitOfWork" key.
        /// </summary>
        public ApiWorkspaceRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Returns an empty sequence when the project has no workspaces.
        /// </summary>
        public async Task<IEnumerable<WorkspaceEntity>> GetAllWorkspacesAsync(string projectId)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                return await transaction.QueryAsync<WorkspaceEntity>("SELECT * FROM Workspace WHERE ProjectId = @ProjectId",
                    new { ProjectId = projectId });
            });
        }

        public async Task<WorkspaceEntity?> GetWorkspaceByIdAsync(string id)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                return await transaction.QueryFirstOrDefaultAsync<WorkspaceEntity>("SELECT * FROM Workspace WHERE Id = @Id",
                    new { Id = id });
            });
        }

        /// <summary>
        /// The name is matched only within the given project, so the same name in another project
        /// is not returned. If several rows match, the first one wins.
        /// </summary>
        public async Task<WorkspaceEntity?> GetWorkspaceByNameAsync(string projectId, string name)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                return await transaction.QueryFirstOrDefaultAsync<WorkspaceEntity>("SELECT * FROM Workspace WHERE Name = @Name AND ProjectId = @ProjectId",
                    new { Name = name, ProjectId = projectId });
            });
        }

        public async Task<int> CreateWorkspaceAsync(WorkspaceEntity workspace)
        {
            var query = @"INSERT INTO Workspace (Id, ProjectId, Name, Description, IsActive, CreatedAt, UpdatedAt) VALUES (@Id, @ProjectId, @Name, @Description, @IsActive, @CreatedAt, @UpdatedAt)";

            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, workspace);
            });
        }

        /// <summary>
        /// Overwrites ProjectId, Name, Description, IsActive and UpdatedAt from the entity, so
        /// fields the caller leaves unset are written as they are. CreatedAt is left unchanged.
        /// Returns 0 when the Id does not exist.
        /// </summary>
        public async Task<int> UpdateWorkspaceAsync(WorkspaceEntity workspace)
        {
            var query = @"UPDATE Workspace SET ProjectId = @ProjectId, Name = @Name, Description = @Description, IsActive = @IsActive, UpdatedAt = @UpdatedAt WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, workspace);
            });
        }

        /// <summary>
        /// Returns the number of workspace rows deleted, which is 0 or 1 for an id lookup.
        /// </summary>
        public async Task<int> DeleteWorkspaceAsync(string id)
        {
            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync("DELETE FROM Workspace WHERE Id = @Id", new { Id = id });
            });
        }
    }
}
