/*
 * Adds single-column indexes on Account lookup fields, a composite WorkspaceLink index and an
 * AccessToken expiry index.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddIndexesMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20240819200000_add_indexes";

    /// <summary>
    /// Each Execute call may carry several statements separated by semicolons. Every index uses IF
    /// NOT EXISTS, so indexes that already exist are skipped rather than raising errors. In the
    /// composite index, WorkspaceId comes first, so the index also serves lookups by WorkspaceId
    /// alone.
    /// </summary>
    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Add indexes for Account table
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_account_apikey ON Account(ApiKey);
CREATE INDEX IF NOT EXISTS idx_account_username ON Account(Username);
CREATE INDEX IF NOT EXISTS idx_account_email ON Account(Email);
CREATE INDEX IF NOT EXISTS idx_account_phonenumber ON Account(PhoneNumber);
CREATE INDEX IF NOT EXISTS idx_account_isactive ON Account(IsActive)");

        // Add indexes for WorkspaceLink table
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_workspacelink_workspaceid_accountid ON WorkspaceLink(WorkspaceId, AccountId)");

        // Add indexes for AccessToken table
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_accesstoken_expirydate ON AccessToken(ExpiryDate)");
    }
}
