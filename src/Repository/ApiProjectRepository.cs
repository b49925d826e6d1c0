/*
 * Reads and writes project rows in the Project table with Dapper, and lists the projects an email
 * address has accounts in. Each query runs inside a callback given to the keyed
 * "ApiAuthUnitOfWork" unit of work: ReadAsync for lookups, and WriteAsync with false as its second
 * argument for changes. No state is kept apart from that unit of work.
 */
using Dapper;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiProjectRepository : IApiProjectRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        public ApiProjectRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task<IEnumerable<ProjectEntity>> GetAllProjectsAsync()
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryAsync<ProjectEntity>("SELECT * FROM Project");
            });
        }

        /// <summary>
        /// LOWER on both sides makes the email match case-insensitive. DISTINCT removes only fully
        /// identical rows, so a project where the email has two accounts of different AccountType
        /// comes back twice.
        /// </summary>
        public async Task<IEnumerable<ProjectWithAccountTypeEntity>> GetProjectsByAccountEmailAsync(string email)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                var query = @"
                SELECT DISTINCT p.*, a.AccountType
                FROM Project p
                JOIN Account a ON a.ProjectId = p.Id
                WHERE LOWER(a.Email) = LOWER(@Email)";

                return await transaction.QueryAsync<ProjectWithAccountTypeEntity>(query, new { Email = email });
            });
        }

        public async Task<ProjectEntity?> GetProjectByNameAsync(string name)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                // Matches Name with plain equality, so whether case matters depends on the
                // database. If several projects share a name, only the first row returned is used.
                return await transaction.QueryFirstOrDefaultAsync<ProjectEntity>("SELECT * FROM Project WHERE Name = @Name", new { Name = name });
            });
        }

        public async Task<ProjectEntity?> GetProjectByIdAsync(string id)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryFirstOrDefaultAsync<ProjectEntity>("SELECT * FROM Project WHERE Id = @Id", new { Id = id });
            });
        }

        public async Task<int> CreateProjectAsync(ProjectEntity project)
        {
            // Dapper takes every parameter from the matching property of the entity and returns 1
            // when the row is inserted.
            var query = "INSERT INTO Project (Id, Name, Description, IsActive, Metadata, CreatedAt, UpdatedAt) VALUES (@Id, @Name, @Description, @IsActive, @Metadata, @CreatedAt, @UpdatedAt)";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, project);
            }, false);
        }

        public async Task<int> UpdateProjectAsync(ProjectEntity project)
        {
            // Overwrites every column except CreatedAt on the row with this Id, and returns 0 when
            // no such row exists.
            var query = "UPDATE Project SET Name = @Name, Description = @Description, IsActive = @IsActive, Metadata = @Metadata, UpdatedAt = @UpdatedAt WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, project);
            }, false);
        }

        /// <summary>
        /// Deletes only the Project row. Accounts, workspaces and credentials of the project are
        /// removed only by ApiProjectPurgeRepository.DeleteProjectDataAsync.
        /// </summary>
        public async Task<int> DeleteProjectAsync(string id)
        {
            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync("DELETE FROM Project WHERE Id = @Id", new { Id = id });
            }, false);
        }
    }
}
