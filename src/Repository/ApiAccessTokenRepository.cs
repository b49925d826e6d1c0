/*
 * Stores and retrieves access tokens in the AccessToken table through Dapper extension methods on
 * IDbTransaction. Every method hands the shared unit of work a lambda that receives a transaction:
 * lookups go through ReadAsync and inserts, updates and deletes through WriteAsync. The write
 * methods return the number of affected rows.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiAccessTokenRepository : IApiAccessTokenRepository
    {
        /// <summary>
        /// Shared by every method, which never opens or commits a transaction itself.
        /// </summary>
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        /// <summary>
        /// Resolves the unit of work registered under the key "ApiAuthUnitOfWork", not the unkeyed
        /// registration.
        /// </summary>
        public ApiAccessTokenRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        // Access Token CRUD operations

        public async Task<AccessTokenEntity> GetAccessTokenByTokenAsync(string token)
        {
            return await _unitOfWork.ReadAsync<AccessTokenEntity>(async (transaction) =>
            {
                // Yields null when no row has this token, and the first row if several do.
                return await transaction.QueryFirstOrDefaultAsync<AccessTokenEntity>(
                    "SELECT * FROM AccessToken WHERE Token = @Token",
                    new { Token = token });
            });
        }

        public async Task<IEnumerable<AccessTokenEntity>> GetAccessTokensByAccountIdAsync(string accountId)
        {
            return await _unitOfWork.ReadAsync<IEnumerable<AccessTokenEntity>>(async (transaction) =>
            {
                // Returns an empty sequence, not null, when the account has no tokens.
                return await transaction.QueryAsync<AccessTokenEntity>(
                    "SELECT * FROM AccessToken WHERE AccountId = @AccountId",
                    new { AccountId = accountId });
            });
        }

        public async Task<int> CreateAccessTokenAsync(AccessTokenEntity accessToken)
        {
            string query = @"
            INSERT INTO AccessToken (Id, AccountId, Token, ExpiryDate, Device, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Token, @ExpiryDate, @Device, @CreatedAt, @UpdatedAt)";

            return await _unitOfWork.WriteAsync<int>(async (transaction) =>
            {
                // Dapper fills each @ parameter from the entity property of the same name, so the
                // property names must match the column list.
                return await transaction.ExecuteAsync(query, accessToken);
            }, false);
        }

        public async Task<int> UpdateAccessTokenAsync(AccessTokenEntity accessToken)
        {
            // CreatedAt is left out, so the original creation time is kept; an unknown Id updates
            // nothing and returns 0.
            string query = @"
            UPDATE AccessToken
            SET AccountId = @AccountId, Token = @Token, ExpiryDate = @ExpiryDate, Device = @Device, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";

            return await _unitOfWork.WriteAsync<int>(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, accessToken);
            }, false);
        }

        public async Task<int> DeleteAccessTokenAsync(string id)
        {
            string query = "DELETE FROM AccessToken WHERE Id = @Id";

            return await _unitOfWork.WriteAsync<int>(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, new { Id = id });
            }, false);
        }

        public async Task<int> DeleteAccessTokenByAccountIdAsync(string accountId)
        {
            // Removes all tokens of the account at once and returns how many there were, 0 if
            // none.
            string query = "DELETE FROM AccessToken WHERE AccountId = @AccountId";

            return await _unitOfWork.WriteAsync<int>(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, new { AccountId = accountId });
            }, false);
        }
    }
}
