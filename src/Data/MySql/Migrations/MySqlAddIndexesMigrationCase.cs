/*
 * Creates secondary indexes on the Account lookup columns, on the WorkspaceLink column pair, and
 * on AccessToken expiry, all inside the caller's transaction.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;

namespace Jalvavik.Api.Auth.Identity.Data.MySql.Migrations;

internal class MySqlAddIndexesMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20240819200000_add_indexes";

    public void ExecuteMigration(IDbTransaction transaction)
    {
        // Disable autocommit for the session
        transaction.Execute(@"SET autocommit = 0");

        // Five CREATE INDEX statements are sent in one Execute call, separated by semicolons. The
        // AccountType index is left to the add-more-indexes case.
        transaction.Execute(@"
CREATE INDEX idx_account_apikey ON Account(ApiKey);
CREATE INDEX idx_account_username ON Account(Username);
CREATE INDEX idx_account_email ON Account(Email);
CREATE INDEX idx_account_phonenumber ON Account(PhoneNumber);
CREATE INDEX idx_account_isactive ON Account(IsActive)");

        transaction.Execute(@"
CREATE INDEX idx_workspacelink_workspaceid_accountid ON WorkspaceLink(WorkspaceId, AccountId)");

        transaction.Execute(@"
CREATE INDEX idx_accesstoken_expirydate ON AccessToken(ExpiryDate)");
    }
}
