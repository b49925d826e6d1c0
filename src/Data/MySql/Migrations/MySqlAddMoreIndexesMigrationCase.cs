/*
 * Adds the index on Account.AccountType, the one Account index the add-indexes case leaves out,
 * after turning off autocommit for the session.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddMoreIndexesMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20240825200000_add_more_indexes";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Disable autocommit for the session
        transaction.Execute(@"SET autocommit = 0");

        transaction.Execute(@"
CREATE INDEX idx_account_accounttype ON Account(AccountType)");
    }
}
