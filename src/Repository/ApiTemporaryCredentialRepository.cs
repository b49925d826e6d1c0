/*
 * Reads and deletes temporary credential rows by id or by account, and inserts new ones. Lookups
 * go through the unit of work's ReadAsync and changes through WriteAsync, each passing the given
 * transaction to Dapper. Write methods return Dapper's affected-row count.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiTemporaryCredentialRepository : IApiTemporaryCredentialRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;
        /// <summary>
        /// Takes the unit of work registered under the "ApiAuthUnitOfWork" key.
        /// </summary>
        public ApiTemporaryCredentialRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Returns all credentials for the account, or an empty sequence when it has none.
        /// </summary>
        public async Task<IEnumerable<TemporaryCredentialEntity>> GetAllByAccountIdAsync(string accountId)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                return await transaction.QueryAsync<TemporaryCredentialEntity>("SELECT * FROM TemporaryCredential WHERE AccountId = @AccountId", new { AccountId = accountId });
            });
        }

        /// <summary>
        /// Returns null when no row has the id.
        /// </summary>
        public async Task<TemporaryCredentialEntity?> GetByIdAsync(string id)
        {
            return await _unitOfWork.ReadAsync(async transaction =>
            {
                return await transaction.QueryFirstOrDefaultAsync<TemporaryCredentialEntity?>("SELECT * FROM TemporaryCredential WHERE Id = @Id", new { Id = id });
            });
        }

        /// <summary>
        /// Dapper binds each @ name to the entity property of the same name, so renaming a property
        /// breaks the insert. Password and Salt are stored exactly as they are set on the entity.
        /// </summary>
        public async Task<int> CreateAsync(TemporaryCredentialEntity entity)
        {
            var query = @"
            INSERT INTO TemporaryCredential (Id, AccountId, Label, Password, Salt, ExpiresAt, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Label, @Password, @Salt, @ExpiresAt, @CreatedAt, @UpdatedAt)";

            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, entity);
            });
        }

        public async Task<int> DeleteByIdAsync(string id)
        {
            var query = "DELETE FROM TemporaryCredential WHERE Id = @Id";
            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, new { Id = id });
            });
        }

        /// <summary>
        /// Removes every credential of the account and returns how many rows were removed, which is
        /// 0 when there were none.
        /// </summary>
        public async Task<int> DeleteByAccountIdAsync(string accountId)
        {
            var query = "DELETE FROM TemporaryCredential WHERE AccountId = @AccountId";
            return await _unitOfWork.WriteAsync(async transaction =>
            {
                return await transaction.ExecuteAsync(query, new { AccountId = accountId });
            });
        }
    }
}
