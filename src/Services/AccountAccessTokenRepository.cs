using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class ApiAccessTokenRepository.
    /// Implements the <see cref="IApiAccessTokenRepository" />
    /// </summary>
    /// <seealso cref="IApiAccessTokenRepository" />
    internal class ApiAccessTokenRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
            : IApiAccessTokenRepository
    {
        /// <summary>
        /// Token writes share the unit-of-work transaction, so a token issued in a failed request
        /// is rolled back with it.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets the access token by token asynchronous.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>Task&lt;AccessTokenEntity&gt;.</returns>
        public async Task<AccessTokenEntity?> GetAccessTokenByTokenAsync(string token)
        {
            // Returns the first row for this token string, or null when none matches.
            return await _transaction.QueryFirstOrDefaultAsync<AccessTokenEntity>("SELECT * FROM AccessToken WHERE Token = @Token", new { token });
        }

        /// <summary>
        /// Gets the access tokens by account identifier asynchronous.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;AccessTokenEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<AccessTokenEntity>> GetAccessTokensByAccountIdAsync(string accountId)
        {
            // Returns expired tokens as well; nothing here filters on ExpiryDate.
            return await _transaction.QueryAsync<AccessTokenEntity>("SELECT * FROM AccessToken WHERE AccountId = @AccountId", new { accountId });
        }

        /// <summary>
        /// Creates the access token asynchronous.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateAccessTokenAsync(AccessTokenEntity accessToken)
        {
            // ExpiryDate, CreatedAt and UpdatedAt all come from the caller, so the lifetime of a
            // token is set outside this class.
            var query = @"
            INSERT INTO AccessToken (Id, AccountId, Token, ExpiryDate, Device, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Token, @ExpiryDate, @Device, @CreatedAt, @UpdatedAt)";
            return await _transaction.ExecuteAsync(query, accessToken);
        }

        /// <summary>
        /// Updates the access token asynchronous.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdateAccessTokenAsync(AccessTokenEntity accessToken)
        {
            // Token and ExpiryDate can both be replaced in place, which lets one row be refreshed
            // instead of inserting a new one.
            var query = @"
            UPDATE AccessToken
            SET AccountId = @AccountId, Token = @Token, ExpiryDate = @ExpiryDate, Device = @Device, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
            // Returns 0 when no token has this Id.
            return await _transaction.ExecuteAsync(query, accessToken);
        }

        /// <summary>
        /// Deletes the access token asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeleteAccessTokenAsync(string id)
        {
            var query = "DELETE FROM AccessToken WHERE Id = @Id";
            // Deletes by row Id; a caller holding only the token string must look it up first.
            return await _transaction.ExecuteAsync(query, new { id });
        }
    }

}
