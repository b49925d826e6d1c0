/*
 * Adds one more index, on Account.AccountType.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddMoreIndexesMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20240825200000_add_more_indexes";

    /// <summary>
    /// IF NOT EXISTS makes this a no-op on an Account table that already carries
    /// idx_account_accounttype, as ApplyInitScript creates it.
    /// </summary>
    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Add indexes for Account table
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_account_accounttype ON Account(AccountType)");
    }
}
