/*
 * Adds a nullable Metadata text column to Project, so existing projects get NULL and no default is
 * needed.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddProjectMetadataMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20260730120000_add_project_metadata";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        transaction.Execute(@"
ALTER TABLE Project
ADD COLUMN Metadata TEXT NULL");
    }
}
