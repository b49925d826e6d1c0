using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class AccessTokenEntity
    /// </summary>
    internal class AccessTokenEntity()
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the account id.
        /// </summary>
        /// <value>The account id.</value>
        public string AccountId { get; set; }

        /// <summary>
        /// Gets or sets the token.
        /// </summary>
        /// <value>The token.</value>
        public string Token { get; set; }

        /// <summary>
        /// Gets or sets the expiry date.
        /// </summary>
        /// <value>The expiry date.</value>
        public DateTime ExpiryDate { get; set; }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        /// <value>The device.</value>
        public string Device { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the updated at.
        /// </summary>
        /// <value>The updated at.</value>
        public DateTime UpdatedAt { get; set; }
    }


    /// <summary>
    /// Interface IApiAccessTokenRepository
    /// </summary>
    internal interface IApiAccessTokenRepository
    {
        /// <summary>
        /// Looks up by the token string, not by Id; ExpiryDate is not checked here, so the caller
        /// must reject an expired token.
        /// </summary>
        Task<AccessTokenEntity?> GetAccessTokenByTokenAsync(string token);
        /// <summary>
        /// An account may hold several tokens, one per row, and each carries its own Device.
        /// </summary>
        Task<IEnumerable<AccessTokenEntity>> GetAccessTokensByAccountIdAsync(string accountId);
        Task<int> CreateAccessTokenAsync(AccessTokenEntity accessToken);
        Task<int> UpdateAccessTokenAsync(AccessTokenEntity accessToken);
        Task<int> DeleteAccessTokenAsync(string id);
    }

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
