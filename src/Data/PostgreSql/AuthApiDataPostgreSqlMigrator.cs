/*
 * Creates and evolves the PostgreSQL schema for projects, workspaces, accounts, credentials,
 * permissions and access tokens, using a migrator built on a Dapper-based base class. The
 * constructor registers ten migration cases in a fixed order. ApplyInitScript builds the whole
 * current schema on a single transaction and finishes by running the project purge case itself.
 * That script already includes every column, constraint and table the shown PostgreSQL cases add.
 * It leaves out the CredentialType column, which one case adds and a later case drops.
 */
using Dapper.Transaction;
using Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;
using Jalvavik.Api.Auth.Identity.Data.CodeMigrations;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql;

/// <summary>
/// Internal, so only this assembly can construct it. The class itself supplies just the history
/// table name, the case list and the init script; everything else comes from the base migrator.
/// </summary>
internal class AuthApiDataPostgreSqlMigrator : BaseDapperPostgreSqlDataMigrator
{
    /// <summary>
    /// Fixed name handed to the base migrator through this override; changing it points the base at
    /// a different table in the same database.
    /// </summary>
    public override string MigrationTableName => "AuthMigrationHistory";

    /// <summary>
    /// Cases are registered in the order listed. The keys of the shown PostgreSQL cases start with
    /// digit strings that rise in that same order, so a new case goes at the end with a larger key.
    /// </summary>
    public AuthApiDataPostgreSqlMigrator(
        IMonitoringService monitoring) : base(monitoring)
    {
        // Every statement in this case uses IF NOT EXISTS, so it changes nothing on a schema that
        // ApplyInitScript already indexed.
        AddCase(new PostgreSqlAddIndexesMigrationCase());

        AddCase(new PostgreSqlAddMoreIndexesMigrationCase());

        // Adds CredentialType with a 'Standard' default; the drop case registered further down
        // removes both the column and its index again.
        AddCase(new PostgreSqlAddCredentialTypeMigrationCase());

        // The ADD COLUMN here has no IF NOT EXISTS, so PostgreSQL raises an error if Account
        // already has AliasName, as it does when ApplyInitScript created the table.
        AddCase(new PostgreSqlAddAliasNameMigrationCase());

        // PostgreSQL has no IF NOT EXISTS form for ADD CONSTRAINT. This step fails if the
        // constraint name already exists or if WorkspaceLink holds two rows with the same
        // WorkspaceId and AccountId.
        AddCase(new PostgreSqlUniqueWorkspaceLinksMigrationCase());

        AddCase(new PostgreSqlAddTemporaryCredentialTableMigrationCase());

        AddCase(new ApiAuthSetRootAccountMigrationCase());

        // Plain ADD COLUMN on Project; the Project table from ApplyInitScript already has
        // Metadata, so the column must be absent for this case to succeed.
        AddCase(new PostgreSqlAddProjectMetadataMigrationCase());

        AddCase(new PostgreSqlDropCredentialTypeMigrationCase());

        // ApplyInitScript also runs this case directly, and all of its statements use IF NOT
        // EXISTS, so a database gets the same ProjectPurge table whichever path creates it.
        AddCase(new PostgreSqlAddProjectPurgeTableMigrationCase());
    }

    /// <summary>
    /// Statements run in dependency order on the caller's transaction: Project first, because
    /// Workspace and Account reference it, then Account before everything that references Account.
    /// Swapping, say, Account and Credential would fail, since a foreign key needs its target
    /// table. Every statement uses IF NOT EXISTS. AccessToken's inline REFERENCES gets PostgreSQL's
    /// default NO ACTION, not RESTRICT. Workspace.Name and Project.Name are unique across the whole
    /// table, not per project.
    /// </summary>
    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // Create Project
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Project (
    Id          VARCHAR(36) PRIMARY KEY,
    Name        VARCHAR(255) UNIQUE NOT NULL,
    Description TEXT NULL,
    IsActive    BOOLEAN NOT NULL DEFAULT TRUE,
    Metadata    TEXT NULL,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW()
)");

        // Create Workspace
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Workspace (
    Id          VARCHAR(36) PRIMARY KEY,
    ProjectId   VARCHAR(36) NOT NULL,
    Name        VARCHAR(255) UNIQUE NOT NULL,
    IsActive    BOOLEAN NOT NULL DEFAULT TRUE,
    Description TEXT NULL,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    FOREIGN KEY (ProjectId) REFERENCES Project(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // Create Account
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Account (
    Id             VARCHAR(36)     PRIMARY KEY,
    ProjectId      VARCHAR(36)     NOT NULL,
    AliasName      VARCHAR(255)    NULL,
    ApiKey         VARCHAR(255)    NULL,
    Username       VARCHAR(100)    NULL,
    Email          VARCHAR(100)    NULL,
    PhoneNumber    VARCHAR(50)     NULL,
    AccountType    VARCHAR(50)     NOT NULL DEFAULT 'Standard',
    IsActive       BOOLEAN         NOT NULL DEFAULT TRUE,
    CreatedAt      TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt      TIMESTAMP NOT NULL DEFAULT NOW(),
    FOREIGN KEY (ProjectId) REFERENCES Project(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // Create Indexes
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_account_aliasname ON Account(AliasName);
CREATE INDEX IF NOT EXISTS idx_account_apikey ON Account(ApiKey);
CREATE INDEX IF NOT EXISTS idx_account_username ON Account(Username);
CREATE INDEX IF NOT EXISTS idx_account_email ON Account(Email);
CREATE INDEX IF NOT EXISTS idx_account_phonenumber ON Account(PhoneNumber);
CREATE INDEX IF NOT EXISTS idx_account_accounttype ON Account(AccountType);
CREATE INDEX IF NOT EXISTS idx_account_isactive ON Account(IsActive)");

        // Create WorkspaceLink
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS WorkspaceLink (
    Id          VARCHAR(36) PRIMARY KEY,
    WorkspaceId VARCHAR(36) NOT NULL,
    AccountId   VARCHAR(36) NOT NULL,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    FOREIGN KEY (WorkspaceId) REFERENCES Workspace(Id) ON DELETE RESTRICT ON UPDATE CASCADE,
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE,
    CONSTRAINT uq_workspacelink_workspace_account UNIQUE (WorkspaceId, AccountId)
)");

        // Create WorkspaceLink indexes
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_workspacelink_workspaceid_accountid ON WorkspaceLink(WorkspaceId, AccountId)");

        // Create Credential
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Credential (
    Id          VARCHAR(36) PRIMARY KEY,
    AccountId   VARCHAR(36) NOT NULL,
    Password    VARCHAR(1024) NOT NULL,
    Salt        VARCHAR(1024) NOT NULL,
    IsActive    BOOLEAN NOT NULL DEFAULT TRUE,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");
        
        // Create Permission
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Permission (
    Id          VARCHAR(36) PRIMARY KEY,
    AccountId   VARCHAR(36) NOT NULL,
    Content     TEXT NOT NULL,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    FOREIGN KEY (AccountId) REFERENCES Account(Id) ON DELETE RESTRICT ON UPDATE CASCADE
)");

        // Create AccessToken
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS AccessToken (
    Id          VARCHAR(36) PRIMARY KEY,
    AccountId   VARCHAR(36) NOT NULL REFERENCES Account(Id),
    Token       VARCHAR(1024) UNIQUE NOT NULL,
    Device      VARCHAR(255) NOT NULL,
    ExpiryDate  TIMESTAMP NOT NULL,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW()
)");

        // Create AccessToken indexes
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_accesstoken_expirydate ON AccessToken(ExpiryDate)");

        // Create TemporaryCredential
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

        // Create TemporaryCredential indexes
        transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_temporarycredential_accountid ON TemporaryCredential(AccountId);
CREATE INDEX IF NOT EXISTS idx_temporarycredential_expiresat ON TemporaryCredential(ExpiresAt)");

        // Create ProjectPurge
        new PostgreSqlAddProjectPurgeTableMigrationCase().ExecuteMigration(transaction);
    }
}
