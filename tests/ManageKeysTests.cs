/*
 * Drives the API key and temporary credential routes over HTTP against started example hosts, and
 * checks status codes and JSON bodies. ManageKeysFixture builds one MySQL host with accounts of
 * differing workspace links. xUnit hands that same fixture instance to every ManageKeysTests
 * method, so keys one test creates stay visible to the others. Theories that take a driver name
 * start their own host instead, so they can assert exact counts on a fresh database. Accounts are
 * created and logged in through ManageProjectsTests.CreateAndLoginAsync, and each payload is read
 * from the body's "response" property.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// One MySQL host for the API key tests: an admin linked to workspace "main", an admin without workspaces,
/// a standard account, and a workspace "other" none of them is linked to, all created through the API.
/// </summary>
public sealed class ManageKeysFixture : IAsyncLifetime
{
    /// <summary>
    /// Created in InitializeAsync and disposed in DisposeAsync; the Facts of the class all send
    /// through this one host.
    /// </summary>
    public ExampleHost Host { get; private set; } = null!;
    /// <summary>
    /// Bearer tokens from LoginAsync, passed as the token argument of SendAsync. MainAdmin is
    /// created through the workspace route for "main"; Admin and Standard are created at project
    /// level, so the key tests can compare linked and unlinked callers.
    /// </summary>
    public string Root { get; private set; } = null!;
    public string MainAdmin { get; private set; } = null!;
    public string Admin { get; private set; } = null!;
    public string Standard { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = await ExampleHost.StartNewAsync("MySql");
        Root = await Host.LoginAsync("root", ExampleHost.RootPassword);
        // The workspace create route takes the default project's id, not its name, so the id is
        // read first.
        var projectId = (await Host.SendAsync(HttpMethod.Get, "/project/default", token: Root)).Body.GetProperty("response").GetProperty("id").GetString();
        // If "other" cannot be created, this assertion fails the whole fixture and so every test
        // that uses it.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/workspace", new { name = "other", description = "nobody's", projectId }, Root)).Status);
        // The workspace-scoped create route links the new admin to "main"; the body is the
        // assertion message, so a refused creation shows the server's reason.
        var (status, body) = await Host.SendAsync(HttpMethod.Post, "/account/default/workspace/main/create?accountType=admin",
            new { username = "mainadmin", email = "mainadmin@example.com", password = "mainadmin-password" }, Root);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        MainAdmin = await Host.LoginAsync("mainadmin", "mainadmin-password");
        // These two use the project-level create route, so neither gets a workspace link; the
        // helper derives their email and password from the name.
        Admin = await ManageProjectsTests.CreateAndLoginAsync(Host, Root, "default", "admin", "admin1");
        Standard = await ManageProjectsTests.CreateAndLoginAsync(Host, Root, "default", "standard", "std1");
    }

    /// <summary>
    /// Tears the host down once the class's tests are done with the fixture.
    /// </summary>
    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>Jobs 6 and 7: API keys (create, list, update alias, details) and temporary credentials.</summary>
public class ManageKeysTests(ManageKeysFixture fixture) : IClassFixture<ManageKeysFixture>
{
    /// <summary>
    /// Shorthand for the shared host; the driver theories use a local host instead.
    /// </summary>
    private ExampleHost Host => fixture.Host;

    /// <summary>
    /// Each route wraps its payload in "response"; top-level fields such as "total" and "message"
    /// are read from the body directly.
    /// </summary>
    private static JsonElement Response(JsonElement body) => body.GetProperty("response");

    /// <summary>
    /// Instance overloads bind the shared host; the static ones take the host explicitly, so the
    /// theories can call them on their own host.
    /// </summary>
    private Task<JsonElement> CreateKeyAsync(string path, string alias, string token) => CreateKeyAsync(Host, path, alias, token);

    /// <summary>
    /// Posts only the alias, asserts 200 with the body as the failure message, and returns the
    /// created key object, which carries apiKey, accountId, accountType and linkedWorkspaces.
    /// </summary>
    private static async Task<JsonElement> CreateKeyAsync(ExampleHost host, string path, string alias, string token)
    {
        var (status, body) = await host.SendAsync(HttpMethod.Post, path, new { alias }, token);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        return Response(body);
    }

    private Task<(HttpStatusCode Status, JsonElement Body)> ListAsync(string workspace, int begin, int count, string token) =>
        ListAsync(Host, workspace, begin, count, token);

    /// <summary>
    /// Returns status and body unchecked, so callers can assert refusals. begin is a zero-based
    /// offset and count the page size, so begin 2 with count 2 asks for the third and fourth keys.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> ListAsync(ExampleHost host, string workspace, int begin, int count, string token) =>
        host.SendAsync(HttpMethod.Get, $"/apiKey/default/workspace/{workspace}/list?begin={begin}&count={count}", token: token);

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task ApiKeysAreCreatedListedRenamedAndRead(string driver)
    {
        // A fresh host per driver, so the workspace list below holds exactly the one key made
        // here.
        await using var host = await ExampleHost.StartNewAsync(driver);
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        // One key comes from the project route and one from the workspace route; only the second
        // should carry a workspace link.
        var projectKey = await CreateKeyAsync(host, "/apiKey/default/create", "project-key", root);
        var workspaceKey = await CreateKeyAsync(host, "/apiKey/default/workspace/main/create", "main-key", root);
        Assert.Equal("api_key", projectKey.GetProperty("accountType").GetString());
        Assert.Empty(projectKey.GetProperty("linkedWorkspaces").EnumerateArray());
        Assert.Equal("main", workspaceKey.GetProperty("linkedWorkspaces")[0].GetProperty("workspaceName").GetString());

        // Listing "main" returns only keys linked to it. Total is 1 because the project key, which
        // has no workspaces, is left out.
        var (status, body) = await ListAsync(host, "main", 0, 100, root);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, body.GetProperty("total").GetInt32());
        Assert.Equal(workspaceKey.GetProperty("apiKey").GetString(), Assert.Single(Response(body).EnumerateArray()).GetProperty("apiKey").GetString());

        var key = projectKey.GetProperty("apiKey").GetString()!;
        // Both update routes are exercised: the project route for the unlinked key and the
        // workspace route for the key linked to "main".
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/apiKey/default/update", new { alias = "project-key-2", apiKey = key }, root)).Status);
        var wkey = workspaceKey.GetProperty("apiKey").GetString()!;
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/update", new { alias = "main-key-2", apiKey = wkey }, root)).Status);

        (status, body) = await host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{key}", token: root);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("project-key-2", Response(body).GetProperty("apiKeyAlias").GetString());
        // The info read shows the new alias while accountId still matches the create response, so
        // renaming keeps the same key account.
        Assert.Equal(projectKey.GetProperty("accountId").GetString(), Response(body).GetProperty("accountId").GetString());
        Assert.Equal("main-key-2", Response((await host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{wkey}", token: root)).Body).GetProperty("apiKeyAlias").GetString());
        // A key string that was never issued answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Get, "/apiKey/default/info/xkeyunknown", token: root)).Status);
    }

    [Fact]
    public async Task WorkspaceKeyListPagesWithTotal()
    {
        // Three keys with known aliases, made by the admin linked to "main", so at least three
        // entries exist to page through.
        foreach (var alias in new[] { "page-a", "page-b", "page-c" })
            await CreateKeyAsync("/apiKey/default/workspace/main/create", alias, fixture.MainAdmin);

        // Other tests add keys to "main" too: walk every page of two.
        var total = (await ListAsync("main", 0, 2, fixture.MainAdmin)).Body.GetProperty("total").GetInt32();
        // The first page's total fixes how many pages to read. For example, total 5 walks begin 0,
        // 2 and 4 and gets 2, 2 and 1 aliases.
        var keys = new List<string>();
        for (var begin = 0; begin < total; begin += 2)
        {
            var (status, body) = await ListAsync("main", begin, 2, fixture.MainAdmin);
            Assert.Equal(HttpStatusCode.OK, status);
            // The total must be the same on every page, and no page may be empty or hold more than
            // the requested two.
            Assert.Equal(total, body.GetProperty("total").GetInt32());
            Assert.InRange(Response(body).GetArrayLength(), 1, 2);
            keys.AddRange(Response(body).EnumerateArray().Select(k => k.GetProperty("apiKeyAlias").GetString()!));
        }
        // A distinct count equal to total means the pages neither overlap nor skip; this relies on
        // the aliases in "main" being distinct.
        Assert.Equal(total, keys.Distinct().Count());
        // Assert.Subset takes the superset first, so the three aliases made here must be among all
        // the listed ones.
        Assert.Subset(keys.ToHashSet(), new HashSet<string> { "page-a", "page-b", "page-c" });
        // An offset equal to total lies past the last key and gives an empty response array.
        Assert.Empty(Response((await ListAsync("main", total, 2, fixture.MainAdmin)).Body).EnumerateArray());
    }

    [Fact]
    public async Task AdminManagesKeysOnlyInItsOwnWorkspaces()
    {
        // Project keys: any admin.
        var projectKey = (await CreateKeyAsync("/apiKey/default/create", "admin-key", fixture.Admin)).GetProperty("apiKey").GetString()!;
        // A project-level key needs no workspace link, so Admin, which is linked to none, may
        // create and rename it.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/update", new { alias = "admin-key-2", apiKey = projectKey }, fixture.Admin)).Status);

        // Workspace keys: only in a workspace the admin is linked to, on both create routes.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/other/create", new { alias = "nope" }, fixture.MainAdmin)).Status);
        // Creating in an unlinked workspace answers 400 on both the apiKey route and the account
        // route; Admin, which has no links, is refused on "main" in the same way.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.SendAsync(HttpMethod.Post, "/account/default/api-keys/workspace/other", new { alias = "nope" }, fixture.MainAdmin)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/create", new { alias = "nope" }, fixture.Admin)).Status);
        // Listing an unlinked workspace is refused with 403, unlike the 400 create refusals above.
        Assert.Equal(HttpStatusCode.Forbidden, (await ListAsync("other", 0, 10, fixture.MainAdmin)).Status);
        // The account route creates a key linked to "main", as the apiKey workspace route does.
        var mainKey = (await CreateKeyAsync("/account/default/api-keys/workspace/main", "main-key", fixture.MainAdmin));
        Assert.Equal("main", mainKey.GetProperty("linkedWorkspaces")[0].GetProperty("workspaceName").GetString());

        // Renaming by workspace: the key must be in the workspace too, and the setter in it.
        var (status, body) = await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/update", new { alias = "moved", apiKey = projectKey }, fixture.MainAdmin);
        // Refused because the project key has no workspace link. The message is checked so this
        // refusal can be told apart from the setter refusal below.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("TargetHasWorkspace", body.GetProperty("message").GetString());
        var mainApiKey = mainKey.GetProperty("apiKey").GetString()!;
        // Here the key is in "main" but Admin is not, so the rename is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/update", new { alias = "moved", apiKey = mainApiKey }, fixture.Admin)).Status);
        // The admin linked to "main" can rename a key linked to "main".
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/update", new { alias = "main-key-2", apiKey = mainApiKey }, fixture.MainAdmin)).Status);
        // The refused "moved" rename left the project key with the alias set earlier in this test.
        Assert.Equal("admin-key-2", Response((await Host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{projectKey}", token: fixture.Admin)).Body).GetProperty("apiKeyAlias").GetString());

        // Unknown key and a too short alias.
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/update", new { alias = "whatever", apiKey = "xkeyunknown" }, fixture.Admin)).Status);
        // A two-letter alias is refused with 400, even on a key the caller is allowed to rename.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/update", new { alias = "ab", apiKey = projectKey }, fixture.Admin)).Status);
    }

    [Fact]
    public async Task StandardAccountCannotTouchApiKeys()
    {
        // Root creates the key, so the standard account's refusals below are tested against a key
        // that exists.
        var key = (await CreateKeyAsync("/apiKey/default/create", "root-key", fixture.Root)).GetProperty("apiKey").GetString()!;
        var s = fixture.Standard;
        // Every create, list, update and info route, whether project or workspace scoped, answers
        // 403 to the standard account.
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/create", new { alias = "std-key" }, s)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/create", new { alias = "std-key" }, s)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await ListAsync("main", 0, 10, s)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/update", new { alias = "std-key", apiKey = key }, s)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{key}", token: s)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/account/default/api-keys/workspace/main", new { alias = "std-key" }, s)).Status);
        // The refused update left root's alias unchanged.
        Assert.Equal("root-key", Response((await Host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{key}", token: fixture.Root)).Body).GetProperty("apiKeyAlias").GetString());
    }

    [Fact]
    public async Task KeysStayInTheirProjectAndNeedTheCreateRight()
    {
        // A key of another project: not found through this project's route, and this project's admin may not use that project's route.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/project", new { name = "keys-other" }, fixture.Root)).Status);
        // The key belongs to keys-other; root may use that project's routes, as the 200 below also
        // shows.
        var otherKey = (await CreateKeyAsync("/apiKey/keys-other/create", "other-key", fixture.Root)).GetProperty("apiKey").GetString()!;
        // Looked up through the default route, the other project's key is 404, so lookup stays
        // within the route's project.
        Assert.Equal(HttpStatusCode.NotFound, (await Host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{otherKey}", token: fixture.Admin)).Status);
        // Through keys-other's route, Admin, an account of default, gets 403, while root gets 200
        // on the same request.
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Get, $"/apiKey/keys-other/info/{otherKey}", token: fixture.Admin)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Get, $"/apiKey/keys-other/info/{otherKey}", token: fixture.Root)).Status);

        // An admin of "main" left with ApiKeys "R" creates keys on neither workspace route.
        var (status, body) = await Host.SendAsync(HttpMethod.Post, "/account/default/workspace/main/create?accountType=admin",
            new { username = "readkeys", email = "readkeys@example.com", password = "readkeys-password" }, fixture.Root);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        // The new account's id is needed for the permission route.
        var id = Response(body).GetProperty("accountId").GetString();
        // Only the ApiKeys entry is sent, as "R"; the refusals below show that this right alone
        // does not allow creating keys.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, $"/account/default/permission/{id}", new { permissions = new { ApiKeys = "R" } }, fixture.Root)).Status);
        var reader = await Host.LoginAsync("readkeys", "readkeys-password");
        // This admin is linked to "main", yet both workspace create routes answer 403, unlike the
        // 400 the unlinked admin got earlier.
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/account/default/api-keys/workspace/main", new { alias = "read-key" }, reader)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.SendAsync(HttpMethod.Post, "/apiKey/default/workspace/main/create", new { alias = "read-key" }, reader)).Status);
    }

    /// <summary>
    /// Logs in without a token and returns only the status. Each call takes a device name of six
    /// random hex digits cut from a Guid in "N" format, so calls do not reuse one device.
    /// </summary>
    private static async Task<HttpStatusCode> LoginStatusAsync(ExampleHost host, string pseudo, string password) =>
        (await host.SendAsync(HttpMethod.Post, "/account/default/login", new { pseudo, password, device = "temp-" + Guid.NewGuid().ToString("N")[..6] })).Status;

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task TemporaryPasswordLogsInUntilItExpiresOrIsRevoked(string driver)
    {
        // Own host per driver, since this test waits on real time and checks an exact credential
        // list.
        await using var host = await ExampleHost.StartNewAsync(driver);
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        // A standard account creates and lists its own temporary credentials; its normal password
        // is "temp1-password".
        var token = await ManageProjectsTests.CreateAndLoginAsync(host, root, "default", "standard", "temp1");

        // The expiry is three seconds ahead, which leaves time for the logins below to succeed
        // first.
        var expiresAt = DateTime.UtcNow.AddSeconds(3);
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/temp-credentials/create",
            new { label = "short", password = "short-password", expiresAt }, token);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        Assert.False(Response(body).GetProperty("isExpired").GetBoolean());
        (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/temp-credentials/create", new { label = "lasting", password = "lasting-password" }, token);
        // The lasting credential is sent without expiresAt, and its id is kept for the revoke
        // steps.
        var lastingId = Response(body).GetProperty("id").GetString()!;

        // Keyed by label. ToDictionary throws on a duplicate label, and Order makes the comparison
        // independent of list order.
        var list = Response((await host.SendAsync(HttpMethod.Get, "/account/default/temp-credentials/list", token: token)).Body).EnumerateArray()
            .ToDictionary(c => c.GetProperty("label").GetString()!);
        Assert.Equal(["lasting", "short"], list.Keys.Order());
        // A credential with no expiry comes back with expiresAt as JSON null.
        Assert.Equal(JsonValueKind.Null, list["lasting"].GetProperty("expiresAt").ValueKind);
        Assert.False(list["short"].GetProperty("isExpired").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(host, "temp1", "short-password"));
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(host, "temp1", "lasting-password"));
        // Waits until 1.2 s past the expiry, measured from now. For example, if 0.8 s have passed
        // since expiresAt was set, the delay is 2.2 + 1.2 = 3.4 s.
        await Task.Delay(expiresAt - DateTime.UtcNow + TimeSpan.FromSeconds(1.2));
        // Only the expired credential fails; the lasting one and the account's own password still
        // log in.
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginStatusAsync(host, "temp1", "short-password"));
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(host, "temp1", "lasting-password"));
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(host, "temp1", "temp1-password"));
        // The list now marks "short" as expired instead of dropping it.
        Assert.True(Response((await host.SendAsync(HttpMethod.Get, "/account/default/temp-credentials/list", token: token)).Body).EnumerateArray()
            .Single(c => c.GetProperty("label").GetString() == "short").GetProperty("isExpired").GetBoolean());

        // Revoke: only by its owner; afterwards the password no longer logs in and a second revoke finds nothing.
        var other = await ManageProjectsTests.CreateAndLoginAsync(host, root, "default", "admin", "temp2");
        // Another account's revoke answers 404, not 403, and that account's own list is empty, so
        // it does not see this account's credentials.
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Post, $"/account/default/temp-credentials/{lastingId}/revoke", token: other)).Status);
        Assert.Empty(Response((await host.SendAsync(HttpMethod.Get, "/account/default/temp-credentials/list", token: other)).Body).EnumerateArray());
        // The refused revoke left the credential usable.
        Assert.Equal(HttpStatusCode.OK, await LoginStatusAsync(host, "temp1", "lasting-password"));
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/account/default/temp-credentials/{lastingId}/revoke", token: token)).Status);
        // Once the owner revokes it, the password no longer logs in, and a second revoke answers
        // 404.
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginStatusAsync(host, "temp1", "lasting-password"));
        Assert.Equal(HttpStatusCode.NotFound, (await host.SendAsync(HttpMethod.Post, $"/account/default/temp-credentials/{lastingId}/revoke", token: token)).Status);
    }
}
