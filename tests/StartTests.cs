/*
 * Checks the example host for each driver on a fresh instance: a first start creates the tables
 * and seeds the default project with root, its permission and its link to workspace main; a
 * restart adds no second project or account; and a migration whose history row was deleted runs
 * again. Unlike SignInTests, each test starts and disposes its own host, so counts of exactly one
 * are not disturbed by other tests.
 */
using Dapper;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>Job 1: the example host starts on MariaDB and on PostgreSQL, migrates and seeds the default account.</summary>
public class StartTests
{
    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task FirstStartCreatesSchemaAndDefaultAccount(string driver)
    {
        await using var host = await ExampleHost.StartNewAsync(driver);
        await using var db = host.OpenDatabase();

        // COUNT(*) is never negative, so each check only requires the query to run, which fails
        // when the table is missing.
        foreach (var table in new[] { "Project", "Workspace", "Account", "Credential", "Permission", "AccessToken", "WorkspaceLink", "TemporaryCredential", "ProjectPurge" })
            Assert.True(await db.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {table}") >= 0);
        var projectId = await db.ExecuteScalarAsync<string>("SELECT Id FROM Project WHERE Name = 'default'");
        var accountType = await db.ExecuteScalarAsync<string>("SELECT AccountType FROM Account WHERE ProjectId = @projectId AND Username = 'root'", new { projectId });
        Assert.Equal("root", accountType);
        // Root has exactly one Permission row, and main exactly one workspace link.
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Permission p JOIN Account a ON a.Id = p.AccountId WHERE a.Username = 'root'"));
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM WorkspaceLink l JOIN Workspace w ON w.Id = l.WorkspaceId WHERE w.Name = 'main' AND w.ProjectId = @projectId", new { projectId }));
        await host.LoginAsync("root", ExampleHost.RootPassword);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task SecondStartLeavesTheDefaultProjectAsItIs(string driver)
    {
        await using var host = await ExampleHost.StartNewAsync(driver);
        // The restart keeps the same database, so seeding must notice the existing default
        // project.
        await host.RestartAsync();

        await using var db = host.OpenDatabase();
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Project"));
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Account"));
        await host.LoginAsync("root", ExampleHost.RootPassword);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task PendingRootAccountMigrationRunsOnNextStart(string driver)
    {
        const string key = "20260411000001_set_root_account";
        await using var host = await ExampleHost.StartNewAsync(driver);
        await using (var db = host.OpenDatabase())
        {
            // Deleting the history row marks the migration as pending, and turning root into admin
            // gives it something to undo, so the result shows it really ran.
            await db.ExecuteAsync("DELETE FROM AuthMigrationHistory WHERE MigrationKey = @key", new { key });
            await db.ExecuteAsync("UPDATE Account SET AccountType = 'admin' WHERE Username = 'root'");
        }

        await host.RestartAsync();

        await using var after = host.OpenDatabase();
        Assert.Equal("root", await after.ExecuteScalarAsync<string>("SELECT AccountType FROM Account WHERE Username = 'root'"));
        // The rerun records its history row once more, and only once.
        Assert.Equal(1, await after.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM AuthMigrationHistory WHERE MigrationKey = @key", new { key }));
    }
}
