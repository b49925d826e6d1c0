/*
 * Adds a CredentialType column to Account with a 'Standard' default and indexes it.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddCredentialTypeMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20241017200000_add_credential_type";

    /// <summary>
    /// The DEFAULT lets a NOT NULL column be added to a table that already holds rows, because each
    /// existing row receives 'Standard'. Without it, PostgreSQL rejects the change.
    /// </summary>
    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Add CredentialType column
        transaction.Execute(@"
ALTER TABLE Account 
ADD COLUMN CredentialType VARCHAR(50) NOT NULL DEFAULT 'Standard'");

        // Add index for CredentialType
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_account_credentialtype ON Account(CredentialType)");
    }
}
