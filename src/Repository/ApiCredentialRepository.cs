/*
 * Stores, changes and removes the credential rows of accounts in the Credential table with Dapper.
 * Each SQL statement runs inside a callback handed to the unit of work registered under the key
 * "ApiAuthUnitOfWork", and that callback receives the transaction to run on. Reads go through
 * ReadAsync. Every insert, update and delete goes through WriteAsync with false as its second
 * argument. The class keeps no state of its own besides that unit of work, and each write method
 * returns the count that its callback gets back from Dapper.
 */
using Dapper;
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Auth.Identity.Entity;
using Jalvavik.Api.Data;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Repository
{
    internal class ApiCredentialRepository : IApiCredentialRepository
    {
        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;

        /// <summary>
        /// The key picks one keyed registration, and the permission, project and purge repositories
        /// ask for the same key.
        /// </summary>
        public ApiCredentialRepository([FromKeyedServices("ApiAuthUnitOfWork")] IUnitOfWork<IDbTransaction> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Gives back every credential row of the account. An account with none yields an empty
        /// sequence from Dapper's QueryAsync.
        /// </summary>
        public async Task<IEnumerable<CredentialEntity>> GetAllCredentialsAsync(string accountId)
        {
            return await _unitOfWork.ReadAsync(async (transaction) =>
            {
                return await transaction.QueryAsync<CredentialEntity>(
                    "SELECT * FROM Credential WHERE AccountId = @AccountId",
                    new { AccountId = accountId });
            });
        }

        public async Task<int> CreateCredentialAsync(CredentialEntity credential)
        {
            var query = @"
            INSERT INTO Credential (Id, AccountId, Password, Salt, IsActive, CreatedAt, UpdatedAt)
            VALUES (@Id, @AccountId, @Password, @Salt, @IsActive, @CreatedAt, @UpdatedAt)";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                // Dapper fills @Id, @AccountId and the other parameters from the entity's
                // properties of the same names and returns the number of rows affected, which is 1
                // for a successful insert.
                return await transaction.ExecuteAsync(query, credential);
            }, false);
        }

        public async Task<int> BatchCreateCredentialAsync(IEnumerable<CredentialEntity> credentials)
        {
            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await BulkInsertHelper.ExecuteMultiRowInsertAsync(
                    transaction,
                    "Credential",
                    ["Id", "AccountId", "Password", "Salt", "IsActive", "CreatedAt", "UpdatedAt"],
                    credentials,
                    (c, i, p) => {
                        // Each parameter name is a column from the list above with the row index
                        // appended, so row 0 binds Id_0 and row 2 binds Id_2. Because of the
                        // index, rows never clash in one statement, and all seven columns must be
                        // added for every row.
                        p.Add($"Id_{i}", c.Id);
                        p.Add($"AccountId_{i}", c.AccountId);
                        p.Add($"Password_{i}", c.Password);
                        p.Add($"Salt_{i}", c.Salt);
                        p.Add($"IsActive_{i}", c.IsActive);
                        p.Add($"CreatedAt_{i}", c.CreatedAt);
                        p.Add($"UpdatedAt_{i}", c.UpdatedAt);
                    });
            }, false);
        }

        /// <summary>
        /// Overwrites every column but CreatedAt, including Password and Salt, on the row whose Id
        /// matches. If no row has that Id, nothing changes and the result is 0.
        /// </summary>
        public async Task<int> UpdateCredentialAsync(CredentialEntity credential)
        {
            var query = @"
            UPDATE Credential
            SET AccountId = @AccountId, Password = @Password, Salt = @Salt, IsActive = @IsActive, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, credential);
            }, false);
        }

        public async Task<int> DeleteCredentialAsync(string id)
        {
            var query = "DELETE FROM Credential WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, new { Id = id });
            }, false);
        }

        /// <summary>
        /// Removes every credential of the account in one statement, so the returned count can be 0
        /// or more than 1.
        /// </summary>
        public async Task<int> DeleteCredentialByAccountIdAsync(string accountId)
        {
            var query = "DELETE FROM Credential WHERE AccountId = @AccountId";

            return await _unitOfWork.WriteAsync(async (transaction) =>
            {
                return await transaction.ExecuteAsync(query, new { AccountId = accountId });
            }, false);
        }
    }
}
