/*
 * Stores, reads and removes the permission rows of accounts in the Permission table with Dapper.
 * Every statement runs inside a callback on the unit of work registered under the key
 * "ApiAuthUnitOfWork": reads go through ReadAsync, and writes go through WriteAsync with false as
 * its second argument. The class holds no state besides that unit of work, and each write returns
 * the affected-row count produced by its callback.
 */
using Dapper;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiPermissionRepository : IApiPermissionRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        public ApiPermissionRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Takes only the first row that matches, with no ORDER BY. If an account has several
        /// Permission rows, which one comes back is up to the database, and an account with none
        /// yields null from QueryFirstOrDefaultAsync.
        /// </summary>
        public async Task<PermissionEntity> GetPermissionByAccountIdAsync(string accountId)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryFirstOrDefaultAsync<PermissionEntity>(
                    "SELECT * FROM Permission WHERE AccountId = @AccountId",
                    new { AccountId = accountId });
            });
        }

        public async Task<int> CreatePermissionAsync(PermissionEntity permission)
        {
            var query = @"
            INSERT INTO Permission (Id, AccountId, Content, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Content, @CreatedAt, @UpdatedAt)";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                // Dapper binds the parameters from the entity's properties of the same names and
                // returns 1 when the row is inserted.
                return await transaction.ExecuteAsync(query, permission);
            }, false);
        }

        public async Task<int> BatchCreatePermissionAsync(IEnumerable<PermissionEntity> permissions)
        {
            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await BulkInsertHelper.ExecuteMultiRowInsertAsync(
                    transaction,
                    "Permission",
                    ["Id", "AccountId", "Content", "CreatedAt", "UpdatedAt"],
                    permissions,
                    (p, i, dp) => {
                        // The suffix i is the row index, so the second permission binds Id_1,
                        // AccountId_1 and so on. All five listed columns must get a parameter for
                        // every row.
                        dp.Add($"Id_{i}", p.Id);
                        dp.Add($"AccountId_{i}", p.AccountId);
                        dp.Add($"Content_{i}", p.Content);
                        dp.Add($"CreatedAt_{i}", p.CreatedAt);
                        dp.Add($"UpdatedAt_{i}", p.UpdatedAt);
                    });
            }, false);
        }

        /// <summary>
        /// Rewrites AccountId, Content and UpdatedAt on the row with this Id and leaves CreatedAt
        /// alone. An unknown Id returns 0.
        /// </summary>
        public async Task<int> UpdatePermissionAsync(PermissionEntity permission)
        {
            var query = @"
            UPDATE Permission
            SET AccountId = @AccountId, Content = @Content, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, permission);
            }, false);
        }

        public async Task<int> DeletePermissionAsync(string id)
        {
            var query = "DELETE FROM Permission WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, new { Id = id });
            }, false);
        }

        /// <summary>
        /// Clears all permission rows of the account at once, so the count can be 0 or more than 1.
        /// </summary>
        public async Task<int> DeletePermissionByAccountIdAsync(string accountId)
        {
            var query = "DELETE FROM Permission WHERE AccountId = @AccountId";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, new { AccountId = accountId });
            }, false);
        }
    }
}
