/*
 * Adds a nullable AliasName column to Account and an index on it.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddAliasNameMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20250324090800_add_alias_name";

    /// <summary>
    /// A nullable column needs no default, so existing rows get NULL. If the column already exists,
    /// the first statement fails and the index step is never reached.
    /// </summary>
    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Add AliasName column
        transaction.Execute(@"
ALTER TABLE Account 
ADD COLUMN AliasName VARCHAR(255) NULL");

        // Add index for AliasName
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_account_aliasname ON Account(AliasName)");
    }
}
