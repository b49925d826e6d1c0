/*
 * Defines the MySQL migrator for the auth identity schema. It names the history table, registers
 * the migration cases, and supplies a script that creates the whole current schema in one
 * transaction. The cases mix SQL cases that take a transaction with one code case that resolves
 * services, and AddCase accepts both. The init script creates tables in foreign-key order:
 * Project, Workspace, Account, WorkspaceLink, then the Account-owned Credential, Permission,
 * AccessToken and TemporaryCredential tables. Last, it hands the ProjectPurge table to that
 * table's own migration case.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;
using Jalvavik.Api.Auth.Identity.Data.CodeMigrations;

namespace Jalvavik.Api.Auth.Identity.Data.MySql;

internal class AuthApiDataMySqlMigrator : BaseDapperMySqlDataMigrator
{
    /// <summary>
    /// Name of the MySQL table that the base migrator uses for this module's migration history.
    /// </summary>
    public override string MigrationTableName => "AuthMigrationHistory";

    public AuthApiDataMySqlMigrator(IMonitoringService monitoring) : base(monitoring)
    {
        // Registration is not sorted by key. For example, the root-account case (key starting
        // 20260411) is added after the temporary credential case (key starting 20260620).
        AddCase(new MySqlAddIndexesMigrationCase());
        AddCase(new MySqlAddMoreIndexesMigrationCase());
        AddCase(new MySqlAddCredentialTypeMigrationCase());
        AddCase(new MySqlAddAliasNameMigrationCase());
        AddCase(new MySqlUniqueWorkspaceLinksMigrationCase());
        AddCase(new MySqlAddTemporaryCredentialTableMigrationCase());
        AddCase(new ApiAuthSetRootAccountMigrationCase());
        AddCase(new MySqlAddProjectMetadataMigrationCase());
        AddCase(new MySqlDropCredentialTypeMigrationCase());
        AddCase(new MySqlAddProjectPurgeTableMigrationCase());
    }

    /// <summary>
    /// Builds the current schema on the given transaction. Tables use IF NOT EXISTS, while the
    /// CREATE INDEX statements have no such guard, so the script expects those indexes to be
    /// absent.
    /// </summary>
    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // Disable autocommit for the session
        transaction.Execute(@"SET autocommit = 0");

        // Project comes first because Workspace and Account reference its Id. Name is UNIQUE, so
        // looking up the default project by name yields at most one row.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Project (
    Id          VARCHAR(36) PRIMARY KEY,
    Name        VARCHAR(255) UNIQUE NOT NULL,
    Description TEXT NULL,
    IsActive    BOOLEAN NOT NULL DEFAULT TRUE,
    Metadata    TEXT NULL,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)");

        // The UNIQUE on Name alone makes workspace names unique across all projects, not per
        // project.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Workspace (
    Id          VARCHAR(36) PRIMARY KEY,
    ProjectId   VARCHAR(36) NOT NULL,
    Name        VARCHAR(255) UNIQUE NOT NULL,
    IsActive    BOOLEAN NOT NULL DEFAULT TRUE,
    Description TEXT NULL,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (ProjectId) REFERENCES Project(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // Account already carries AliasName and AccountType, the columns that later cases add or
        // index. AccountType defaults to 'Standard', and every contact column is nullable.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Account (
    Id              VARCHAR(36)     PRIMARY KEY,
    ProjectId       VARCHAR(36)     NOT NULL,
    AliasName       VARCHAR(255)    NULL,
    ApiKey          VARCHAR(255)    NULL,
    Username        VARCHAR(100)    NULL,
    Email           VARCHAR(100)    NULL,
    PhoneNumber     VARCHAR(50)     NULL,
    AccountType     VARCHAR(50)     NOT NULL DEFAULT 'Standard',
    IsActive        BOOLEAN         NOT NULL DEFAULT TRUE,
    CreatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (ProjectId) REFERENCES Project(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // These seven indexes match the set built up by the add-indexes, add-more-indexes and
        // alias-name cases.
        transaction.Execute(@"
CREATE INDEX idx_account_aliasname ON Account(AliasName);
CREATE INDEX idx_account_apikey ON Account(ApiKey);
CREATE INDEX idx_account_username ON Account(Username);
CREATE INDEX idx_account_email ON Account(Email);
CREATE INDEX idx_account_phonenumber ON Account(PhoneNumber);
CREATE INDEX idx_account_accounttype ON Account(AccountType);
CREATE INDEX idx_account_isactive ON Account(IsActive)");

        // The composite UNIQUE stops one account being linked to the same workspace twice.
        // RESTRICT on both keys blocks deleting a workspace or account that still has links.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WorkspaceLink (
    Id          VARCHAR(36) PRIMARY KEY,
    WorkspaceId VARCHAR(36) NOT NULL,
    AccountId   VARCHAR(36) NOT NULL,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (WorkspaceId) REFERENCES Workspace(Id) ON DELETE RESTRICT ON UPDATE CASCADE,
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE,
    CONSTRAINT UQ_WorkspaceLink_Workspace_Account UNIQUE (WorkspaceId, AccountId)
)");

        transaction.Execute(@"
CREATE INDEX idx_workspacelink_workspaceid_accountid ON WorkspaceLink(WorkspaceId, AccountId)");
        
        // Credential, Permission, AccessToken and TemporaryCredential all reference Account with
        // RESTRICT, so an account with rows in any of them cannot be deleted.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Credential (
    Id          VARCHAR(36) PRIMARY KEY,
    AccountId   VARCHAR(36) NOT NULL,
    Password    VARCHAR(1024) NOT NULL,
    Salt        VARCHAR(1024) NOT NULL,
    IsActive    BOOLEAN NOT NULL DEFAULT TRUE,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Permission (
    Id          VARCHAR(36) PRIMARY KEY,
    AccountId   VARCHAR(36) NOT NULL,
    Content     TEXT NOT NULL,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");
        
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS AccessToken (
    Id          VARCHAR(36) PRIMARY KEY,
    AccountId   VARCHAR(36) NOT NULL,
    Token       VARCHAR(1024) NOT NULL,
    Device      VARCHAR(255) NOT NULL,
    ExpiryDate  DATETIME NOT NULL,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        transaction.Execute(@"
CREATE INDEX idx_accesstoken_expirydate ON AccessToken(ExpiryDate)");

        // Same definition as the temporary credential case. ExpiresAt is nullable, so a credential
        // may have no expiry.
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

        // ProjectPurge is created by running its migration case on this same transaction, so the
        // init script and the case share one definition.
        new MySqlAddProjectPurgeTableMigrationCase().ExecuteMigration(transaction);
    }
}
