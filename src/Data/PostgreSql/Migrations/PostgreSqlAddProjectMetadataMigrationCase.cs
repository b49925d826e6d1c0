/*
 * Adds a nullable Metadata text column to Project.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations;

internal class PostgreSqlAddProjectMetadataMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20260730120000_add_project_metadata";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Existing rows get NULL, so no default is needed. Without IF NOT EXISTS, this fails if
        // Project already has Metadata.
        transaction.Execute(@"
ALTER TABLE Project
ADD COLUMN Metadata TEXT NULL");
    }
}
