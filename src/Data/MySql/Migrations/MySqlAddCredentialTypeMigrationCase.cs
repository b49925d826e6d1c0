/*
 * Adds a non-null CredentialType column to Account and indexes it. The 'Standard' default fills
 * existing rows, which lets NOT NULL hold for them. The drop-credential-type case later removes
 * this column.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddCredentialTypeMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20241017200000_add_credential_type";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        transaction.Execute(@"
ALTER TABLE Account 
ADD COLUMN CredentialType VARCHAR(50) NOT NULL DEFAULT 'Standard'");

        transaction.Execute(@"
CREATE INDEX idx_account_credentialtype ON Account(CredentialType)");
    }
}
