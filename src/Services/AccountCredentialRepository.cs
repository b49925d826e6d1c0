using System.Data;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Auth.Identity.Repository;

namespace Jalvavik.Api.Auth.Identity.Services
{

    /// <summary>
    /// Class ApiCredentialRepository.
    /// Implements the <see cref="IApiCredentialRepository" />
    /// </summary>
    /// <seealso cref="IApiCredentialRepository" />
    internal class ApiCredentialRepository(
            [FromKeyedServices("ApiAuthUnitOfWorkTransaction")] IDbTransaction transaction)
            : IApiCredentialRepository
    {
        /// <summary>
        /// Credentials are written in the same shared transaction as their account, so a failed
        /// account insert can roll both back.
        /// </summary>
        private readonly IDbTransaction _transaction = transaction;

        /// <summary>
        /// Gets all credentials asynchronous.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns>Task&lt;IEnumerable&lt;CredentialEntity&gt;&gt;.</returns>
        public async Task<IEnumerable<CredentialEntity>> GetAllCredentialsAsync(string accountId)
        {
            // An account may have several credential rows; all of them are returned, active or
            // not.
            return await _transaction.QueryAsync<CredentialEntity>("SELECT * FROM Credential WHERE AccountId = @AccountId", new { accountId });
        }

        /// <summary>
        /// Creates the credential asynchronous.
        /// </summary>
        /// <param name="credential">The credential.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> CreateCredentialAsync(CredentialEntity credential)
        {
            // Password and Salt are written exactly as given, so any hashing must be done by the
            // caller before this call.
            var query = @"
            INSERT INTO Credential (Id, AccountId, Password, Salt, IsActive, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Password, @Salt, @IsActive, @CreatedAt, @UpdatedAt)";
            return await _transaction.ExecuteAsync(query, credential);
        }

        /// <summary>
        /// Updates the credential asynchronous.
        /// </summary>
        /// <param name="credential">The credential.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> UpdateCredentialAsync(CredentialEntity credential)
        {
            // AccountId is in the SET list, so an update can move a credential to another account.
            var query = @"
            UPDATE Credential
            SET AccountId = @AccountId, Password = @Password, Salt = @Salt, IsActive = @IsActive, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
            // Returns 0 when no credential has this Id.
            return await _transaction.ExecuteAsync(query, credential);
        }

        /// <summary>
        /// Deletes the credential asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Task&lt;System.Int32&gt;.</returns>
        public async Task<int> DeleteCredentialAsync(string id)
        {
            var query = "DELETE FROM Credential WHERE Id = @Id";
            return await _transaction.ExecuteAsync(query, new { id });
        }
    }

}
