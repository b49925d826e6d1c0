/*
 * Drives the project, workspace and stats routes over HTTP, and checks status codes and JSON
 * payloads for root, an admin and a standard account. ManageProjectsFixture starts one MySQL host
 * and shares its root token, two created accounts and the default project id with every Fact of
 * ManageProjectsTests. A change one Fact makes to "default" or "main" is therefore seen by the
 * others. Theories that take a driver name start their own host and can check exact lists and
 * totals on a fresh database. CreateAndLoginAsync is internal and static, and ManageKeysTests uses
 * it to create its accounts.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// One MySQL host for the project and workspace tests, with an admin and a standard account of the example's
/// permission map created through the API.
/// </summary>
public sealed class ManageProjectsFixture : IAsyncLifetime
{
    /// <summary>
    /// One host for the Facts of the class; the driver theories start and dispose their own.
    /// </summary>
    public ExampleHost Host { get; private set; } = null!;
    public string Root { get; private set; } = null!;
    /// <summary>
    /// Admin and Standard are created at project level in default; the permission Facts expect both
    /// to be refused on project, workspace and stats routes.
    /// </summary>
    public string Admin { get; private set; } = null!;
    public string Standard { get; private set; } = null!;
    /// <summary>
    /// Read once as root; several Facts send it as projectId or put it in a route.
    /// </summary>
    public string DefaultProjectId { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = await ExampleHost.StartNewAsync("MySql");
        Root = await Host.LoginAsync("root", ExampleHost.RootPassword);
        Admin = await ManageProjectsTests.CreateAndLoginAsync(Host, Root, "default", "admin", "admin1");
        Standard = await ManageProjectsTests.CreateAndLoginAsync(Host, Root, "default", "standard", "std1");
        DefaultProjectId = (await Host.SendAsync(HttpMethod.Get, "/project/default", token: Root)).Body
            .GetProperty("response").GetProperty("id").GetString()!;
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>Jobs 8, 10 and 11: projects, workspaces and stats counts, as root, admin and standard account.</summary>
public class ManageProjectsTests(ManageProjectsFixture fixture) : IClassFixture<ManageProjectsFixture>
{
    private ExampleHost Host => fixture.Host;

    /// <summary>Creates an account of the type in the project (as the given setter) and logs it in.</summary>
    internal static async Task<string> CreateAndLoginAsync(ExampleHost host, string setter, string project, string accountType, string name)
    {
        var (status, body) = await host.SendAsync(HttpMethod.Post, $"/account/{project}/create?accountType={accountType}",
            new { username = name, email = name + "@example.com", password = name + "-password" }, setter);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        // Logs in to the same project the account was created in and returns that login's token.
        return await host.LoginAsync(name, name + "-password", project);
    }

    private static JsonElement Response(JsonElement body) => body.GetProperty("response");

    /// <summary>
    /// Posts as root with a description derived from the name; metadata defaults to null, so
    /// callers can pass any shape, including invalid ones.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> CreateProjectAsync(string name, object? metadata = null) =>
        Host.SendAsync(HttpMethod.Post, "/project", new { name, description = name + " project", metadata }, fixture.Root);

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task ProjectIsCreatedReadUpdatedAndDeleted(string driver)
    {
        // A fresh host per driver, so the names alpha and alpha2 start unused.
        await using var host = await ExampleHost.StartNewAsync(driver);
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/project", new { name = "alpha", metadata = new { tier = "gold" } }, root);
        Assert.Equal(HttpStatusCode.OK, status);
        var id = Response(body).GetProperty("id").GetString()!;
        Assert.Equal("gold", Response(body).GetProperty("metadata").GetProperty("tier").GetString());

        // The same project is read once by id and once by name through the same route pattern.
        var byId = await host.SendAsync(HttpMethod.Get, $"/project/{id}", token: root);
        var byName = await host.SendAsync(HttpMethod.Get, "/project/alpha", token: root);
        Assert.Equal("alpha", Response(byId.Body).GetProperty("name").GetString());
        Assert.Equal(id, Response(byName.Body).GetProperty("id").GetString());

        (status, body) = await host.SendAsync(HttpMethod.Patch, $"/project/{id}", new { name = "alpha2", description = "renamed", metadata = new { a = 1 } }, root);
        Assert.Equal(HttpStatusCode.OK, status);
        // The patched metadata comes back in the update response, and the new description is read
        // back under the new name.
        Assert.Equal(1, Response(body).GetProperty("metadata").GetProperty("a").GetInt32());
        Assert.Equal("renamed", Response((await host.SendAsync(HttpMethod.Get, "/project/alpha2", token: root)).Body).GetProperty("description").GetString());

        // After the delete, lookups by id and by the new name are both 404.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Delete, $"/project/{id}", token: root)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Get, $"/project/{id}", token: root)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Get, "/project/alpha2", token: root)).Status);
    }

    [Fact]
    public async Task UpdateOwnChangesTheCallersProject()
    {
        // Keeping the name "default" leaves the other Facts' lookups by that name working; "own"
        // resolves to the caller's project.
        var (status, body) = await Host.SendAsync(HttpMethod.Patch, "/project/own", new { name = "default", description = "own description" }, fixture.Root);
        Assert.Equal(HttpStatusCode.OK, status);
        // The returned id shows that the route changed root's own project, the default one.
        Assert.Equal(fixture.DefaultProjectId, Response(body).GetProperty("id").GetString());
        Assert.Equal("own description", Response((await Host.SendAsync(HttpMethod.Get, "/project/default", token: fixture.Root)).Body).GetProperty("description").GetString());
    }

    [Fact]
    public async Task ProjectMetadataMustBeAJsonObject()
    {
        // A JSON array as metadata answers 400, and the lookup after it shows nothing was stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await CreateProjectAsync("beta", new[] { 1 })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Get, "/project/beta", token: fixture.Root)).Status);

        var id = Response((await CreateProjectAsync("beta", new { keep = true })).Body).GetProperty("id").GetString()!;
        // A string as metadata is refused on update too, and the stored object stays as it was.
        var (status, _) = await Host.SendAsync(HttpMethod.Patch, $"/project/{id}", new { name = "beta", metadata = "text" }, fixture.Root);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.True(Response((await Host.SendAsync(HttpMethod.Get, $"/project/{id}", token: fixture.Root)).Body).GetProperty("metadata").GetProperty("keep").GetBoolean());

        // An update without metadata clears it.
        var (_, body) = await Host.SendAsync(HttpMethod.Patch, $"/project/{id}", new { name = "beta" }, fixture.Root);
        Assert.Equal(JsonValueKind.Null, Response(body).GetProperty("metadata").ValueKind);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task DeactivatedProjectRefusesItsAccountsTokensAtOnce(string driver)
    {
        // Own host, so deactivating gamma cannot affect other tests.
        await using var host = await ExampleHost.StartNewAsync(driver);
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        var id = Response((await host.SendAsync(HttpMethod.Post, "/project", new { name = "gamma" }, root)).Body).GetProperty("id").GetString()!;
        var token = await CreateAndLoginAsync(host, root, "gamma", "admin", "gadmin");
        // This request succeeds before deactivation, which gives a baseline for the 403 after it.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Get, "/account/gamma/temp-credentials/list", token: token)).Status);

        // Deactivation goes by id, with isActive in the query string.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/project/activationState/{id}?isActive=false", token: root)).Status);
        Assert.False(Response((await host.SendAsync(HttpMethod.Get, $"/project/{id}", token: root)).Body).GetProperty("isActive").GetBoolean());
        // The token issued before deactivation is refused with 403 on its next request, and a new
        // login answers 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(HttpMethod.Get, "/account/gamma/temp-credentials/list", token: token)).Status);
        var login = await host.SendAsync(HttpMethod.Post, "/account/gamma/login", new { pseudo = "gadmin", password = "gadmin-password", device = "d2" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.Status);
        // The caller's own project is untouched.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Get, "/project/default", token: root)).Status);

        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/project/activationState/{id}?isActive=true", token: root)).Status);
        // After reactivation, the same credentials log in again.
        await host.LoginAsync("gadmin", "gadmin-password", "gamma");

        // An unknown project id is not found (answered as an internal error).
        var unknown = await host.SendAsync(HttpMethod.Post, $"/project/activationState/{Guid.NewGuid()}?isActive=true", token: root);
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
    }

    [Fact]
    public async Task ProjectAndStatsRoutesNeedPermissionsAdminAndStandardLack()
    {
        // Every call targets the real default project; the root checks after the loop show that
        // none of the refusals changed it.
        var id = fixture.DefaultProjectId;
        // Both tokens must get 403 on every project route and on the stats route.
        foreach (var token in new[] { fixture.Admin, fixture.Standard })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/project", new { name = "delta" }, token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Get, "/project/default", token: token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Patch, $"/project/{id}", new { name = "default" }, token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Patch, "/project/own", new { name = "default" }, token)).Status);
            // No isActive query is sent; the call is still expected to be refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, $"/project/activationState/{id}", token: token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Delete, $"/project/{id}", token: token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/stats/counts", token: token)).Status);
        }
        // Default is still active and delta does not exist, so the refused calls had no effect.
        Assert.True(Response((await Host.SendAsync(HttpMethod.Get, "/project/default", token: fixture.Root)).Body).GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Get, "/project/delta", token: fixture.Root)).Status);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task WorkspaceIsCreatedListedReadUpdatedDeactivatedAndDeleted(string driver)
    {
        // A fresh host, whose default project starts with the single workspace main that the list
        // checks below rely on.
        await using var host = await ExampleHost.StartNewAsync(driver);
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        var projectId = Response((await host.SendAsync(HttpMethod.Get, "/project/default", token: root)).Body).GetProperty("id").GetString()!;

        // Workspaces are created with the project id in the body, but read with the project name
        // and workspace name in the route.
        var (status, _) = await host.SendAsync(HttpMethod.Post, "/workspace", new { name = "sales", description = "sales team", projectId }, root);
        Assert.Equal(HttpStatusCode.OK, status);
        var list = Response((await host.SendAsync(HttpMethod.Get, "/workspace/default/list", token: root)).Body);
        // Order makes the check independent of list order.
        Assert.Equal(["main", "sales"], list.EnumerateArray().Select(w => w.GetProperty("name").GetString()).Order());
        var workspace = Response((await host.SendAsync(HttpMethod.Get, "/workspace/default/sales", token: root)).Body);
        var id = workspace.GetProperty("id").GetString()!;
        Assert.Equal(projectId, workspace.GetProperty("projectId").GetString());

        // The patch sends projectId again along with the new name; afterwards the old name is 404
        // and the new one has the new description.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Patch, $"/workspace/{id}", new { name = "sales2", description = "renamed", projectId }, root)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Get, "/workspace/default/sales", token: root)).Status);
        Assert.Equal("renamed", Response((await host.SendAsync(HttpMethod.Get, "/workspace/default/sales2", token: root)).Body).GetProperty("description").GetString());

        // Activation is toggled by id, and the state is read back by name after each toggle.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/workspace/activationState/{id}?isActive=false", token: root)).Status);
        Assert.False(Response((await host.SendAsync(HttpMethod.Get, "/workspace/default/sales2", token: root)).Body).GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/workspace/activationState/{id}?isActive=true", token: root)).Status);
        Assert.True(Response((await host.SendAsync(HttpMethod.Get, "/workspace/default/sales2", token: root)).Body).GetProperty("isActive").GetBoolean());

        // After the delete, main is the only workspace left.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Delete, $"/workspace/{id}", token: root)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Get, "/workspace/default/sales2", token: root)).Status);
        Assert.Single(Response((await host.SendAsync(HttpMethod.Get, "/workspace/default/list", token: root)).Body).EnumerateArray());
    }

    [Fact]
    public async Task SecondWorkspaceOfTheSameNameAnswers409AndMissingOnesAreNotFound()
    {
        var projectId = fixture.DefaultProjectId;
        // The first "ops" succeeds; a second create with the same name in the same project answers
        // 409, and its message names the workspace.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/workspace", new { name = "ops", description = "ops team", projectId }, fixture.Root)).Status);
        var (status, body) = await Host.SendAsync(HttpMethod.Post, "/workspace", new { name = "ops", description = "again", projectId }, fixture.Root);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Contains("ops", body.GetProperty("message").GetString());

        // The refused second one was not stored.
        Assert.Single(Response((await Host.SendAsync(HttpMethod.Get, "/workspace/default/list", token: fixture.Root)).Body).EnumerateArray(), w => w.GetProperty("name").GetString() == "ops");
        // Renaming another workspace to that name is refused too; keeping its own name is not.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/workspace", new { name = "ops2", description = "ops two", projectId }, fixture.Root)).Status);
        // The id of ops2 is read by name for the patch routes.
        var ops2 = Response((await Host.SendAsync(HttpMethod.Get, "/workspace/default/ops2", token: fixture.Root)).Body).GetProperty("id").GetString();
        // Patching ops2 to the name "ops" clashes, but patching ops2 with its own name is allowed,
        // so the clash check leaves out the workspace itself.
        Assert.Equal(HttpStatusCode.Conflict, (await Host.SendAsync(HttpMethod.Patch, $"/workspace/{ops2}", new { name = "ops", description = "ops two", projectId }, fixture.Root)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Patch, $"/workspace/{ops2}", new { name = "ops2", description = "still two", projectId }, fixture.Root)).Status);

        // Unknown project and workspace names answer 404, but patching an unknown workspace id
        // answers 500.
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Get, "/workspace/nosuchproject/list", token: fixture.Root)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Get, "/workspace/default/nosuchworkspace", token: fixture.Root)).Status);
        Assert.Equal(HttpStatusCode.InternalServerError, (await Host.SendAsync(HttpMethod.Patch, $"/workspace/{Guid.NewGuid()}", new { name = "xyz", description = "xyz", projectId }, fixture.Root)).Status);
    }

    [Fact]
    public async Task WorkspaceRoutesNeedTheProjectsPermissionAdminAndStandardLack()
    {
        var projectId = fixture.DefaultProjectId;
        // main's id is read as root first, since both tested tokens are refused on the read route.
        var mainId = Response((await Host.SendAsync(HttpMethod.Get, "/workspace/default/main", token: fixture.Root)).Body).GetProperty("id").GetString()!;
        // Every workspace route, read or write, must answer 403 to both accounts.
        foreach (var token in new[] { fixture.Admin, fixture.Standard })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Get, "/workspace/default/list", token: token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/workspace", new { name = "zeta", description = "zeta team", projectId }, token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Get, "/workspace/default/main", token: token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Patch, $"/workspace/{mainId}", new { name = "zeta", description = "zeta team", projectId }, token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, $"/workspace/activationState/{mainId}", token: token)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Delete, $"/workspace/{mainId}", token: token)).Status);
        }
        // main is still active and zeta does not exist, so no refused call took effect.
        var main = Response((await Host.SendAsync(HttpMethod.Get, "/workspace/default/main", token: fixture.Root)).Body);
        Assert.True(main.GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Get, "/workspace/default/zeta", token: fixture.Root)).Status);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task StatsCountAccountsPerProjectAndWorkspace(string driver)
    {
        // A fresh host, so the counts cover only the accounts made here plus what the host starts
        // with.
        await using var host = await ExampleHost.StartNewAsync(driver);
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        var projectId = Response((await host.SendAsync(HttpMethod.Get, "/project/default", token: root)).Body).GetProperty("id").GetString()!;
        // The statuses of this create, of s3 and of bare are not asserted; the counts below check
        // their effect.
        await host.SendAsync(HttpMethod.Post, "/workspace", new { name = "empty", description = "no accounts", projectId }, root);
        // s1 and s2 are created in main, while s3 is created only in the project.
        foreach (var name in new[] { "s1", "s2" })
            Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/account/default/workspace/main/create?accountType=standard",
                new { username = name, email = name + "@example.com", password = name + "-password" }, root)).Status);
        await host.SendAsync(HttpMethod.Post, "/account/default/create?accountType=standard", new { username = "s3", email = "s3@example.com", password = "s3-password" }, root);
        // A project created through the API, which the stats show with no workspaces and no
        // accounts.
        await host.SendAsync(HttpMethod.Post, "/project", new { name = "bare" }, root);

        // The stats route is a POST without a body.
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/stats/counts", token: root);
        Assert.Equal(HttpStatusCode.OK, status);
        // Projects are keyed by name; ToDictionary throws on a duplicate name.
        var projects = Response(body).GetProperty("projects").EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!);
        Assert.Equal(["bare", "default"], projects.Keys.Order());
        Assert.Equal(0, projects["bare"].GetProperty("accountCount").GetInt32());
        Assert.Empty(projects["bare"].GetProperty("workspaces").EnumerateArray());
        // Four in default means s1, s2, s3 and one account the fresh host already has. main's
        // three are s1, s2 and one existing link, and the empty workspace still appears with 0.
        Assert.Equal(4, projects["default"].GetProperty("accountCount").GetInt32());
        var workspaces = projects["default"].GetProperty("workspaces").EnumerateArray()
            .ToDictionary(w => w.GetProperty("name").GetString()!, w => w.GetProperty("accountCount").GetInt32());
        // Dictionary equality compares keys and values regardless of order, so the workspaces must
        // be exactly "empty" and "main".
        Assert.Equal(new Dictionary<string, int> { ["empty"] = 0, ["main"] = 3 }, workspaces);
    }
}
