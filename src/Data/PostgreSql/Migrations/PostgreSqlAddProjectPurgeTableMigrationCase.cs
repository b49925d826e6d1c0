/*
 * Creates the ProjectPurge table and its indexes. ApplyInitScript also calls this case.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddProjectPurgeTableMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20261101120000_add_project_purge_table";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // ProjectId and RequestedByAccountId have no foreign keys, so a purge row can outlive the
        // Project or Account it names. ProjectName is stored on the row itself. Attempts starts at
        // 0 and LastError holds up to 2000 characters.
        transaction.Execute(@"
CREATE TABLE IF NOT EXISTS ProjectPurge (
    Id                      VARCHAR(36)     PRIMARY KEY,
    ProjectId               VARCHAR(36)     NOT NULL,
    ProjectName             VARCHAR(255)    NOT NULL,
    Status                  VARCHAR(16)     NOT NULL,
    RequestedByAccountId    VARCHAR(36)     NOT NULL,
    RequestedAt             TIMESTAMP       NOT NULL,
    PurgeAt                 TIMESTAMP       NOT NULL,
    WasActive               BOOLEAN         NOT NULL,
    Attempts                INTEGER         NOT NULL DEFAULT 0,
    LastError               VARCHAR(2000)   NULL,
    CompletedAt             TIMESTAMP       NULL,
    UpdatedAt               TIMESTAMP       NOT NULL DEFAULT NOW()
)");

        // The partial unique index allows at most one row per ProjectId whose Status is exactly
        // 'pending', and the match is case-sensitive. For example, a second 'pending' row for
        // project P fails with a unique violation, while one 'pending' row plus any number of rows
        // with other statuses is accepted. The Status, PurgeAt index serves queries that filter by
        // status and range over PurgeAt.
        transaction.Execute(@"
CREATE UNIQUE INDEX IF NOT EXISTS uq_projectpurge_pending_projectid ON ProjectPurge(ProjectId) WHERE Status = 'pending';
CREATE INDEX IF NOT EXISTS idx_projectpurge_projectid ON ProjectPurge(ProjectId);
CREATE INDEX IF NOT EXISTS idx_projectpurge_status_purgeat ON ProjectPurge(Status, PurgeAt)");
    }
}
