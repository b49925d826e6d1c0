/*
 * Removes CredentialType from Account. MySQL also drops the single-column index that the
 * add-credential-type case built on it.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlDropCredentialTypeMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20260809120000_drop_credential_type";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        transaction.Execute(@"
ALTER TABLE Account
DROP COLUMN CredentialType");
    }
}
