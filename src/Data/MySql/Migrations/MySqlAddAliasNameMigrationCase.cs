/*
 * Adds a nullable AliasName column to Account and indexes it, as two statements on the caller's
 * transaction; existing rows get NULL.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddAliasNameMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20250324090800_add_alias_name";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        transaction.Execute(@"
ALTER TABLE Account 
ADD COLUMN AliasName VARCHAR(255) NULL");

        transaction.Execute(@"
CREATE INDEX idx_account_aliasname ON Account(AliasName)");
    }
}
