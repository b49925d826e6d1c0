/*
 * Removes the CredentialType index and column from Account.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlDropCredentialTypeMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20260809120000_drop_credential_type";

    /// <summary>
    /// Both statements use IF EXISTS. That lets this case succeed on databases that never had the
    /// column, such as those built by ApplyInitScript.
    /// </summary>
    public void ExecuteMigration(IDbTransaction transaction)
    {
        transaction.Execute(@"
DROP INDEX IF EXISTS idx_account_credentialtype");

        transaction.Execute(@"
ALTER TABLE Account
DROP COLUMN IF EXISTS CredentialType");
    }
}
