/*
 * Adds a unique constraint on WorkspaceLink's WorkspaceId and AccountId pair, so an account links
 * to a given workspace at most once. Any existing duplicate pair makes the ALTER fail.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlUniqueWorkspaceLinksMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20251004234900_unique_work_space_links";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        transaction.Execute(@"
ALTER TABLE WorkspaceLink
ADD CONSTRAINT UQ_WorkspaceLink_Workspace_Account UNIQUE (WorkspaceId, AccountId)");
    }
}
