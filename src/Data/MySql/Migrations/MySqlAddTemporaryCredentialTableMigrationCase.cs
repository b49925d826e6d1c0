/*
 * Creates the TemporaryCredential table, which holds labelled, salted passwords tied to an account
 * with an optional expiry, and then indexes AccountId and ExpiresAt.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddTemporaryCredentialTableMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20260620120000_add_temporary_credential_table";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Only the table creation is guarded by IF NOT EXISTS, not the index statements that
        // follow. The RESTRICT foreign key keeps an account from being deleted while it still has
        // temporary credentials.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS TemporaryCredential (
    Id          VARCHAR(36)     PRIMARY KEY,
    AccountId   VARCHAR(36)     NOT NULL,
    Label       VARCHAR(255)    NOT NULL,
    Password    VARCHAR(1024)   NOT NULL,
    Salt        VARCHAR(1024)   NOT NULL,
    ExpiresAt   DATETIME        NULL,
    CreatedAt   DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        transaction.Execute(@"
CREATE INDEX idx_temporarycredential_accountid ON TemporaryCredential(AccountId);
CREATE INDEX idx_temporarycredential_expiresat ON TemporaryCredential(ExpiresAt)");
    }
}
