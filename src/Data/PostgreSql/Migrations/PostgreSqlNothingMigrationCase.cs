/*
 * Mirrors the MySql case, with the same fixed key and an execution that leaves the passed
 * transaction unused.
 */
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.PostgreSql.Migrations
{
    internal class PostgreSqlNothingMigrationCase : IApiDataMigrationCase<IDbTransaction>
    {
        public string Key => "20240525132000_nothing_migration";

        public void ExecuteMigration(IDbTransaction transaction) { }
    }
}
