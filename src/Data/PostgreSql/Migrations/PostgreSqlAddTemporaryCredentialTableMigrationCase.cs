/*
 * Creates the TemporaryCredential table, linked to Account, with indexes on AccountId and
 * ExpiresAt.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddTemporaryCredentialTableMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20260620120000_add_temporary_credential_table";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // The SQL matches ApplyInitScript's, so both paths produce the same table. ExpiresAt is
        // nullable, so a row may have no expiry. ON DELETE RESTRICT blocks deleting an Account
        // that still has temporary credentials.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS TemporaryCredential (
    Id          VARCHAR(36)     PRIMARY KEY,
    AccountId   VARCHAR(36)     NOT NULL,
    Label       VARCHAR(255)    NOT NULL,
    Password    VARCHAR(1024)   NOT NULL,
    Salt        VARCHAR(1024)   NOT NULL,
    ExpiresAt   TIMESTAMP       NULL,
    CreatedAt   TIMESTAMP       NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP       NOT NULL DEFAULT NOW(),
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // Both indexes use IF NOT EXISTS, so rerunning this over an existing table adds nothing.
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_temporarycredential_accountid ON TemporaryCredential(AccountId);
CREATE INDEX IF NOT EXISTS idx_temporarycredential_expiresat ON TemporaryCredential(ExpiresAt)");
    }
}
