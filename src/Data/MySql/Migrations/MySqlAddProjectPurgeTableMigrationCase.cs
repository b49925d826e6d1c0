/*
 * Creates the ProjectPurge table, which records purge requests for a project along with their
 * status, schedule and attempt bookkeeping. The init script calls this case too, and IF NOT EXISTS
 * keeps a repeated run from failing on the table.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddProjectPurgeTableMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20261101120000_add_project_purge_table";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // ProjectId has no foreign key, so purge rows never block deleting a Project. The
        // composite index lets rows be filtered by Status and ranged by PurgeAt, and Attempts
        // starts at 0.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS ProjectPurge (
    Id                      VARCHAR(36)     PRIMARY KEY,
    ProjectId               VARCHAR(36)     NOT NULL,
    ProjectName             VARCHAR(255)    NOT NULL,
    Status                  VARCHAR(16)     NOT NULL,
    RequestedByAccountId    VARCHAR(36)     NOT NULL,
    RequestedAt             DATETIME        NOT NULL,
    PurgeAt                 DATETIME        NOT NULL,
    WasActive               BOOLEAN         NOT NULL,
    Attempts                INT             NOT NULL DEFAULT 0,
    LastError               VARCHAR(2000)   NULL,
    CompletedAt             DATETIME        NULL,
    UpdatedAt               DATETIME        NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    INDEX idx_projectpurge_projectid (ProjectId),
    INDEX idx_projectpurge_status_purgeat (Status, PurgeAt)
)");
    }
}
