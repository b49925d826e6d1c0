/*
 * Tests project purging: requesting, reading and cancelling a purge over HTTP, the background job
 * that carries out due purges and calls the host's purge handlers, its retry after a failure, and
 * the registration rules of the auth jobs. HostPartsHosts starts one example host per database
 * driver on first use, configured with HostParts.Configure, and keeps root's token, so "MySql" and
 * "PostgreSql" cases share hosts across the class. The results are checked through the API and
 * also directly in the database with Dapper, and WaitForPurgeAsync polls the purge route because
 * the job runs in the background. HostEvents, taken from the host's services, records handler
 * calls and can make a purge fail by project name. Random name suffixes keep the tests' projects
 * apart on a shared host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Example;
using Jalvavik.Api.Auth.Identity.Dependency;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Monitoring.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// The example host with the tests' host parts (<see cref="HostParts"/>), one per driver, started on
/// first use and shared by the tests of a class.
/// </summary>
public sealed class HostPartsHosts : IAsyncLifetime
{
    /// <summary>
    /// Keyed by driver name; an entry is added only after its host has started.
    /// </summary>
    private readonly Dictionary<string, ExampleHost> _hosts = [];
    /// <summary>
    /// Filled right after the matching host, under the same key.
    /// </summary>
    private readonly Dictionary<string, string> _rootTokens = [];

    /// <summary>
    /// The first call for a driver starts the host and logs root in; later calls return the same
    /// host and token.
    /// </summary>
    public async Task<(ExampleHost Host, string RootToken)> GetAsync(string driver)
    {
        if (!_hosts.TryGetValue(driver, out var host))
        {
            _hosts[driver] = host = await ExampleHost.StartNewAsync(driver, HostParts.Configure);
            _rootTokens[driver] = await host.LoginAsync("root", ExampleHost.RootPassword);
        }
        return (host, _rootTokens[driver]);
    }

    /// <summary>
    /// Nothing starts up front, so a driver that no test asks for never gets a host.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Disposes every host that was started, one after another.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var host in _hosts.Values)
            await host.DisposeAsync();
    }
}

/// <summary>Job 9: project purge requests and the background purge job.</summary>
public class PurgeTests(HostPartsHosts hosts) : IClassFixture<HostPartsHosts>
{
    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task RequestCancelAndGetPurge(string driver)
    {
        var (host, token) = await hosts.GetAsync(driver);
        var projectId = await CreateProjectAsync(host, token, "later-" + Suffix());

        // A POST to the purge route answers with the new purge record.
        var (status, body) = await host.SendAsync(HttpMethod.Post, $"/project/purge/{projectId}", token: token);
        Assert.Equal(HttpStatusCode.OK, status);
        var purge = body.GetProperty("response");
        Assert.Equal("pending", purge.GetProperty("status").GetString());
        // purgeAt lies exactly one day after requestedAt.
        Assert.Equal(TimeSpan.FromDays(1), purge.GetProperty("purgeAt").GetDateTime() - purge.GetProperty("requestedAt").GetDateTime());
        // While the purge is pending, the project reads as inactive.
        Assert.False(await IsProjectActiveAsync(host, token, projectId));

        // A second request while one is pending gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await host.SendAsync(HttpMethod.Post, $"/project/purge/{projectId}", token: token)).Status);
        (status, body) = await host.SendAsync(HttpMethod.Get, $"/project/purge/{projectId}", token: token);
        Assert.Equal("pending", body.GetProperty("response").GetProperty("status").GetString());

        (status, body) = await host.SendAsync(HttpMethod.Delete, $"/project/purge/{projectId}", token: token);
        // DELETE cancels the pending purge, and the project becomes active again.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("cancelled", body.GetProperty("response").GetProperty("status").GetString());
        Assert.True(await IsProjectActiveAsync(host, token, projectId));
        (status, body) = await host.SendAsync(HttpMethod.Get, $"/project/purge/{projectId}", token: token);
        // GET still returns the cancelled purge, so a cancelled record remains readable as the
        // project's latest purge.
        Assert.Equal("cancelled", body.GetProperty("response").GetProperty("status").GetString());

        await using var db = host.OpenDatabase();
        // The default project's id is read from the database by name, and the purge request for it
        // is refused with 403.
        var defaultId = await db.ExecuteScalarAsync<string>("SELECT Id FROM Project WHERE Name = 'default'");
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(HttpMethod.Post, $"/project/purge/{defaultId}", token: token)).Status);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task JobPurgesDueProjectAndCallsEveryHandler(string driver)
    {
        var (host, token) = await hosts.GetAsync(driver);
        var name = "now-" + Suffix();
        var (projectId, accountIds) = await CreateProjectWithAccountsAsync(host, token, name);

        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/project/purge/{projectId}", token: token)).Status);
        // Waits until the job marks the purge completed.
        var purge = await WaitForPurgeAsync(host, token, projectId, p => p.GetProperty("status").GetString() == "completed");
        // One attempt means the purge succeeded on its first try.
        Assert.Equal(1, purge.GetProperty("attempts").GetInt32());
        Assert.Equal(JsonValueKind.String, purge.GetProperty("completedAt").ValueKind);

        var events = host.Services.GetRequiredService<HostEvents>();
        // Handler calls are filtered by project, since the shared host keeps calls from other
        // tests too.
        var calls = events.Purges.Where(p => p.Context.ProjectId == projectId).ToList();
        // Both handlers were called for the project, "first" before "second".
        Assert.Equal(["first", "second"], calls.Select(c => c.Handler));
        // Each handler got the project's account ids; both sides are sorted, so their order does
        // not matter.
        Assert.All(calls, c => Assert.Equal(accountIds.Order(), c.Context.AccountIds.Order()));
        Assert.All(calls, c => Assert.Equal(name, c.Context.ProjectName));

        await using var db = host.OpenDatabase();
        // The project, its workspaces and its accounts are gone from the database, along with
        // every account-keyed row in the tables checked below.
        Assert.Equal(0, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Project WHERE Id = @projectId", new { projectId }));
        Assert.Equal(0, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Workspace WHERE ProjectId = @projectId", new { projectId }));
        Assert.Equal(0, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Account WHERE ProjectId = @projectId", new { projectId }));
        foreach (var table in new[] { "Credential", "Permission", "AccessToken", "WorkspaceLink" })
            Assert.Equal(0, await CountByAccountsAsync(db, table, accountIds));
        // The default project is left untouched by the purge.
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Project WHERE Name = 'default'"));
    }

    [Fact]
    public async Task PurgeNotYetDueIsLeftAndCancelRestoresThePriorState()
    {
        var (host, token) = await hosts.GetAsync("MySql");
        var projectId = await CreateProjectAsync(host, token, "later-" + Suffix());
        // Before any request there is no purge, so GET and DELETE both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Get, $"/project/purge/{projectId}", token: token)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Delete, $"/project/purge/{projectId}", token: token)).Status);
        // Deactivating first lets the test check that a cancel brings back the project's state
        // from before the request, not simply an active project.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/project/activationState/{projectId}?isActive=false", token: token)).Status);

        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/project/purge/{projectId}", token: token)).Status);
        await Task.Delay(TimeSpan.FromSeconds(1)); // five check intervals
        // The predicate accepts the first OK answer, so this just reads the current purge.
        var purge = await WaitForPurgeAsync(host, token, projectId, _ => true);
        Assert.Equal("pending", purge.GetProperty("status").GetString());
        // No attempts means the job never touched the purge because it was not due.
        Assert.Equal(0, purge.GetProperty("attempts").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Get, $"/project/{projectId}", token: token)).Status);

        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Delete, $"/project/purge/{projectId}", token: token)).Status);
        // After the cancel the project stays inactive, as it was before the request.
        Assert.False(await IsProjectActiveAsync(host, token, projectId));
        // A second cancel gives 404 because no pending purge is left to cancel.
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Delete, $"/project/purge/{projectId}", token: token)).Status);
    }

    [Fact]
    public async Task FailedPurgeIsRecordedAndRetried()
    {
        var (host, token) = await hosts.GetAsync("MySql");
        var events = host.Services.GetRequiredService<HostEvents>();
        var name = "now-" + Suffix();
        var (projectId, accountIds) = await CreateProjectWithAccountsAsync(host, token, name);
        // Setting FailPurgeOf to this project's name makes the purge of this project fail while it
        // is set.
        events.FailPurgeOf = name;

        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/project/purge/{projectId}", token: token)).Status);
        // Waiting for at least two attempts shows that the job retried after the first failure.
        var failed = await WaitForPurgeAsync(host, token, projectId, p => p.GetProperty("attempts").GetInt32() >= 2);
        Assert.Equal("pending", failed.GetProperty("status").GetString());
        // lastError keeps the failure's message while the purge stays pending.
        Assert.Equal($"host data of {name} is locked", failed.GetProperty("lastError").GetString());
        // The failed attempts left every account of the project in place.
        await using (var db = host.OpenDatabase())
            Assert.Equal(accountIds.Count, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Account WHERE ProjectId = @projectId", new { projectId }));

        // Clearing the failure lets the next attempt succeed.
        events.FailPurgeOf = null;
        var done = await WaitForPurgeAsync(host, token, projectId, p => p.GetProperty("status").GetString() == "completed");
        // At least two failed attempts and one successful attempt give three or more.
        Assert.True(done.GetProperty("attempts").GetInt32() >= 3);
        // A successful attempt clears lastError to JSON null.
        Assert.Equal(JsonValueKind.Null, done.GetProperty("lastError").ValueKind);
    }

    [Fact]
    public async Task JobsRegistrationRules()
    {
        // Registering the jobs on an empty service collection throws, because the purge runner
        // comes from AddApiAuth.
        var exception = Assert.Throws<ApiFatalException>(() => new ServiceCollection().AddApiAuthJobs());
        Assert.Equal("IApiProjectPurgeRunner is required for the auth jobs, use AddApiAuth first", exception.Message);

        // A host without AddApiAuthJobs is warned at UseApiAuth; the example host, with them, is not.
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddMonitoring();
        // This builder registers AddApiAuth but not AddApiAuthJobs.
        builder.Services.AddApiAuth<HostConfigurator, ExamplePermissions>();
        var log = new CapturingLoggerProvider();
        // Captures the app's log entries so that the warning can be checked.
        builder.Logging.AddProvider(log);
        await using (var app = builder.Build())
            app.UseApiAuth(skipMigrationCheck: true);
        // UseApiAuth warns when the purge background service was not registered.
        Assert.Contains(log.Entries, e => e.Level == LogLevel.Warning && e.Message.StartsWith("ApiProjectPurgeBackgroundService is not registered"));

        var (host, _) = await hosts.GetAsync("MySql");
        var hostLog = host.Services.GetRequiredService<CapturingLoggerProvider>();
        // The example host registers the jobs: its service logs that it is starting, and no
        // warning appears.
        Assert.Contains(hostLog.Entries, e => e.Message == "Project purge Background Service is starting.");
        Assert.DoesNotContain(hostLog.Entries, e => e.Message.StartsWith("ApiProjectPurgeBackgroundService is not registered"));
    }

    /// <summary>
    /// Takes the first 8 characters of a GUID in "N" format, which has 32 hex digits and no
    /// hyphens.
    /// </summary>
    internal static string Suffix() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Creates a project as root and returns its id from response.id.
    /// </summary>
    internal static async Task<string> CreateProjectAsync(ExampleHost host, string token, string name)
    {
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/project", new { name, description = "test project" }, token: token);
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("response").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A project with a workspace and two accounts linked to it (credentials, permissions), one of
    /// them logged in; answers the project id and the account ids.
    /// </summary>
    private static async Task<(string ProjectId, List<string> AccountIds)> CreateProjectWithAccountsAsync(ExampleHost host, string token, string name)
    {
        var projectId = await CreateProjectAsync(host, token, name);
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/workspace",
            new { name = "ws1", projectId, description = "workspace" }, token: token)).Status);

        // The request is built by hand with root's token in the x-api-token header; it
        // batch-creates two accounts in project name and workspace ws1.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/HostToken/batch/{name}?workspace=ws1")
        {
            Content = JsonContent.Create(new[] { new { username = "user1", password = "password1" }, new { username = "user2", password = "password2" } }),
        };
        request.Headers.Add("x-api-token", token);
        using var response = await host.Client.SendAsync(request);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Account ids are taken in the order of createdAccounts.
        var accountIds = body.GetProperty("response").GetProperty("createdAccounts").EnumerateArray()
            .Select(a => a.GetProperty("accountId").GetString()!).ToList();

        // Logging in user1 under the project name gives exactly one AccessToken row, and the batch
        // gives two WorkspaceLink rows; these are the counts that the job test expects to drop to
        // zero.
        await host.LoginAsync("user1", "password1", name);
        await using var db = host.OpenDatabase();
        Assert.Equal(1, await CountByAccountsAsync(db, "AccessToken", accountIds));
        Assert.Equal(2, await CountByAccountsAsync(db, "WorkspaceLink", accountIds));
        return (projectId, accountIds);
    }

    /// <summary>
    /// Counts one account at a time and adds the results; an empty list gives 0. The table name
    /// goes into the SQL text, and the account id is passed as a parameter.
    /// </summary>
    private static async Task<long> CountByAccountsAsync(System.Data.Common.DbConnection db, string table, List<string> accountIds)
    {
        long count = 0;
        foreach (var accountId in accountIds)
            count += await db.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {table} WHERE AccountId = @accountId", new { accountId });
        return count;
    }

    /// <summary>
    /// Reads isActive from the project, asserting first that the project can still be read.
    /// </summary>
    private static async Task<bool> IsProjectActiveAsync(ExampleHost host, string token, string projectId)
    {
        var (status, body) = await host.SendAsync(HttpMethod.Get, $"/project/{projectId}", token: token);
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("response").GetProperty("isActive").GetBoolean();
    }

    /// <summary>Reads the project's latest purge until it passes the check (at most ten seconds).</summary>
    private static async Task<JsonElement> WaitForPurgeAsync(ExampleHost host, string token, string projectId, Func<JsonElement, bool> done)
    {
        // 100 reads with 100 ms between them come to about ten seconds plus request time; a non-OK
        // answer, such as 404 before any purge exists, counts as not done yet.
        for (var i = 0; i < 100; i++)
        {
            var (status, body) = await host.SendAsync(HttpMethod.Get, $"/project/purge/{projectId}", token: token);
            if (status == HttpStatusCode.OK && done(body.GetProperty("response")))
                return body.GetProperty("response");
            await Task.Delay(100);
        }
        // Reached only when no read passed the check within the allowed tries.
        throw new TimeoutException($"The purge of {projectId} did not get there");
    }
}
