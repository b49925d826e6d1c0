using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class ApiProjectRepository.
    /// Implements the <see cref="IApiProjectRepository" />
    /// </summary>
    /// <seealso cref="IApiProjectRepository" />
    internal class ApiProjectRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
           : IApiProjectRepository
    {
        /// <summary>
        /// Shares the keyed transaction with the repositories for the accounts and workspaces that
        /// refer to projects.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets all projects asynchronous.
        /// </summary>
        /// <returns>Task&lt;IEnumerable&lt;ProjectEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<ProjectEntity>> GetAllProjectsAsync()
        {
            // Returns every project, inactive ones included, with no paging.
            return await _transaction.QueryAsync<ProjectEntity>("SELECT * FROM Project");
        }

        /// <summary>
        /// Gets the project by name asynchronous.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>Task&lt;ProjectEntity&gt;.</returns>
        public async Task<ProjectEntity?> GetProjectByNameAsync(string name)
        {
            // Whether this match ignores case is left to the database collation.
            return await _transaction.QueryFirstOrDefaultAsync<ProjectEntity>("SELECT * FROM Project WHERE Name = @Name", new { name });
        }

        /// <summary>
        /// Gets the project by identifier asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;ProjectEntity&gt;.</returns>
        public async Task<ProjectEntity?> GetProjectByIdAsync(string id)
        {
            // Returns null when no project has this Id.
            return await _transaction.QueryFirstOrDefaultAsync<ProjectEntity>("SELECT * FROM Project WHERE Id = @Id", new { id });
        }

        /// <summary>
        /// Creates the project asynchronous.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateProjectAsync(ProjectEntity project)
        {
            // Id and both timestamps come from the entity; nothing is generated here.
            var query = "INSERT INTO Project (Id, Name, Description, IsActive, CreatedAt, UpdatedAt) VALUES (@Id, @Name, @Description, @IsActive, @CreatedAt, @UpdatedAt)";
            return await _transaction.ExecuteAsync(query, project);
        }

        /// <summary>
        /// Updates the project asynchronous.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdateProjectAsync(ProjectEntity project)
        {
            // CreatedAt is not in the SET list, so it keeps its first value.
            var query = "UPDATE Project SET Name = @Name, Description = @Description, IsActive = @IsActive, UpdatedAt = @UpdatedAt WHERE Id = @Id";
            return await _transaction.ExecuteAsync(query, project);
        }

        /// <summary>
        /// Deletes the project asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeleteProjectAsync(string id)
        {
            // Deletes only the Project row; the account and workspace lookups join or filter on
            // ProjectId, so rows left behind stop showing up in the account queries.
            return await _transaction.ExecuteAsync("DELETE FROM Project WHERE Id = @Id", new { id });
        }
    }

}
