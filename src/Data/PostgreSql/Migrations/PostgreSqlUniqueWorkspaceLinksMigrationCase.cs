/*
 * Adds a unique constraint on the WorkspaceId and AccountId pair in WorkspaceLink.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlUniqueWorkspaceLinksMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20251004234900_unique_work_space_links";

    /// <summary>
    /// This fails if existing rows already repeat a WorkspaceId and AccountId pair; those
    /// duplicates must be removed before the constraint can be added.
    /// </summary>
    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Add unique constraint on WorkspaceId and AccountId
        transaction.Execute(@"
ALTER TABLE WorkspaceLink
ADD CONSTRAINT uq_workspacelink_workspace_account UNIQUE (WorkspaceId, AccountId)");
    }
}
