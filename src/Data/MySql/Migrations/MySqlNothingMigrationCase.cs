/*
 * Defines a migration case with a fixed key whose execution issues no statements on the
 * transaction it receives.
 */
using Jalvavik.Api.Data.Migration;
using System.Data;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations
{
    internal class MySqlNothingMigrationCase : IApiDataMigrationCase<IDbTransaction>
    {
        public string Key => "20240525132000_nothing_migration";

        public void ExecuteMigration(IDbTransaction transaction) { }
    }
}
