/*
 * Drives the example host over HTTP to check sign-in: login, token info, token extension, logout,
 * project swap, guest accounts, expiry and re-login. SignInHosts is the class fixture xUnit builds
 * once for SignInTests; GetAsync starts a host per driver name on first request, logs root in, and
 * hands that host and root token to later calls for the same driver, and DisposeAsync stops them
 * all at the end. Because hosts are shared, tests make accounts and projects with Unique names and
 * log in from their own device names, since a second login from the same device replaces the
 * earlier token. Several tests read or edit the AccessToken table through Dapper to check or force
 * stored state.
 */
using System.Net;
using System.Text.Json;
using Dapper;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// The example host, one per driver, started on first use and shared by the tests of a class, with
/// a root token (device "test") and helpers to set up accounts through the API.
/// </summary>
public sealed class SignInHosts : IAsyncLifetime
{
    /// <summary>
    /// Keyed by driver name; each entry pairs a running host with the root token taken right after
    /// it started. It keeps every host GetAsync started, which is how DisposeAsync finds them to
    /// stop.
    /// </summary>
    private readonly Dictionary<string, (ExampleHost Host, string RootToken)> _hosts = [];

    /// <summary>
    /// Tests declared with Fact call this without an argument, so they all share the one MySql
    /// host.
    /// </summary>
    public async Task<(ExampleHost Host, string RootToken)> GetAsync(string driver = "MySql")
    {
        if (!_hosts.TryGetValue(driver, out var entry))
        {
            var host = await ExampleHost.StartNewAsync(driver);
            // The entry is stored only after both the start and the login succeed, so if either
            // throws nothing is kept and the next call for that driver starts over.
            _hosts[driver] = entry = (host, await host.LoginAsync("root", ExampleHost.RootPassword));
        }
        return entry;
    }

    /// <summary>
    /// Nothing to prepare here: hosts start lazily in GetAsync, so a driver no test asks for is
    /// never started.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// xUnit calls this after the last test of the class, once every host is no longer in use.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var (host, _) in _hosts.Values)
            await host.DisposeAsync();
    }

    /// <summary>
    /// Appends the first 8 of the 32 hex digits of a new GUID, e.g. Unique("std") gives something
    /// like "std3f9a0c1b", so names do not collide on a host that outlives each test.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Creates an account of the type through the API (as root) and answers its id.</summary>
    public static async Task<string> CreateAccountAsync(ExampleHost host, string rootToken, string project, string type,
        string username, string password, string? email = null)
    {
        // Posts as root with the account type in the query string; email goes as null when the
        // caller gives none.
        var (status, body) = await host.SendAsync(HttpMethod.Post, $"/account/{project}/create?accountType={type}",
            new { username, email, password }, rootToken);
        // The body is the assertion message, so a refused creation shows the server's reason in
        // the test output.
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        // The id is read from response.accountId.
        return body.GetProperty("response").GetProperty("accountId").GetString()!;
    }

    /// <summary>Logs in from the device and answers the status and body.</summary>
    public static Task<(HttpStatusCode Status, JsonElement Body)> LoginAsync(ExampleHost host, string pseudo, string password,
        string device, string project = "default") =>
        host.SendAsync(HttpMethod.Post, $"/account/{project}/login", new { pseudo, password, device });

    /// <summary>
    /// Reads the token string nested at response.token.token, the shape that the login, swap and
    /// guest answers share in these tests.
    /// </summary>
    public static string Token(JsonElement body) => body.GetProperty("response").GetProperty("token").GetProperty("token").GetString()!;

    /// <summary>
    /// Reads the top-level message that the error answers carry, such as "Invalid credentials".
    /// </summary>
    public static string Message(JsonElement body) => body.GetProperty("message").GetString()!;
}

/// <summary>Job 2 (login, token info, extend, logout, swap) and job 3 (guest accounts) over HTTP.</summary>
public class SignInTests(SignInHosts hosts) : IClassFixture<SignInHosts>
{
    /// <summary>
    /// Used as a probe: OK shows a token is accepted, while Forbidden shows it was revoked, expired
    /// or belongs to a deactivated account.
    /// </summary>
    private const string Protected = "/account/default/own/targets";

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task LoginAnswersATokenAndRefusesWrongCredentials(string driver)
    {
        var (host, _) = await hosts.GetAsync(driver);

        // Logs in without a bearer token; the device name comes back in the token.
        var (status, body) = await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "login");
        Assert.Equal(HttpStatusCode.OK, status);
        var token = body.GetProperty("response").GetProperty("token");
        Assert.StartsWith("xtoken", token.GetProperty("token").GetString());
        Assert.Equal("login", token.GetProperty("device").GetString());
        // The expiry lies about one hour ahead; it is turned to UTC before the subtraction, and
        // the one-minute margins on either side cover request time.
        Assert.InRange(token.GetProperty("expiryDate").GetDateTime().ToUniversalTime() - DateTime.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
        Assert.Equal("root", body.GetProperty("response").GetProperty("accountType").GetString());

        // A wrong password and an unknown user both get the same 401 and message, so the answer
        // does not tell which part was wrong.
        foreach (var (pseudo, password) in new[] { ("root", "wrong-password"), ("nobody", ExampleHost.RootPassword) })
        {
            (status, body) = await SignInHosts.LoginAsync(host, pseudo, password, "login");
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("Invalid credentials", SignInHosts.Message(body));
        }
    }

    [Fact]
    public async Task DeactivatedAccountIsRefused()
    {
        var (host, root) = await hosts.GetAsync();
        var name = SignInHosts.Unique("std");
        var accountId = await SignInHosts.CreateAccountAsync(host, root, "default", "standard", name, "secret-1");
        var token = SignInHosts.Token((await SignInHosts.LoginAsync(host, name, "secret-1", "d")).Body);
        // Proves the token works before deactivation, so the later Forbidden comes from the
        // deactivation alone.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, Protected, token: token)).Status);

        // Only root's token is sent here; the flag travels in the query string.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/account/default/activationState/{accountId}?isActive=false", token: root)).Status);

        var (status, body) = await SignInHosts.LoginAsync(host, name, "secret-1", "d");
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Account is deactivated", SignInHosts.Message(body));
        // The token issued before deactivation is refused as well, with 403 where login answers
        // 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(HttpMethod.Post, Protected, token: token)).Status);
    }

    [Fact]
    public async Task InfoAnswersAccountWorkspacesAndLinkedProjects()
    {
        var (host, root) = await hosts.GetAsync();

        // Info takes the token in the path and is sent with no bearer token.
        var (status, body) = await host.SendAsync(HttpMethod.Get, $"/account/default/info/{root}");

        Assert.Equal(HttpStatusCode.OK, status);
        var info = body.GetProperty("response");
        Assert.Equal("root", info.GetProperty("username").GetString());
        Assert.Equal(root, info.GetProperty("token").GetProperty("token").GetString());
        // On a freshly seeded host root is linked to exactly one workspace, main.
        Assert.Equal(["main"], info.GetProperty("linkedWorkspaces").EnumerateArray().Select(w => w.GetProperty("workspaceName").GetString()));
        Assert.Contains("default", info.GetProperty("linkedProjects").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        Assert.Equal("CRUD", info.GetProperty("permissions").GetProperty("Projects").GetString());

        (status, body) = await host.SendAsync(HttpMethod.Get, "/account/default/info/xtokenunknown");
        // An unknown token in the path gives 401 with the invalid-token message, not an empty
        // answer.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Invalid access token", SignInHosts.Message(body));
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task ExtendMovesTheExpiry(string driver)
    {
        var (host, _) = await hosts.GetAsync(driver);
        var token = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "extend")).Body);
        // The starting expiry is read through info so both readings come from the server in the
        // same form.
        var before = (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{token}")).Body
            .GetProperty("response").GetProperty("token").GetProperty("expiryDate").GetDateTime();

        // Extend takes the token as bearer, not in the path.
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/token/extend", token: token);

        Assert.Equal(HttpStatusCode.OK, status);
        var after = body.GetProperty("response").GetProperty("expiryDate").GetDateTime();
        // A difference of about 60 minutes shows the period is added to the old expiry; resetting
        // it to now plus one hour would differ by only the seconds since login.
        Assert.InRange(after - before, TimeSpan.FromMinutes(59.9), TimeSpan.FromMinutes(60.1));
        // The cached token info was dropped, so info answers the new expiry.
        var info = (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{token}")).Body;
        // Compared with a one-second tolerance against the value extend answered.
        Assert.Equal(after, info.GetProperty("response").GetProperty("token").GetProperty("expiryDate").GetDateTime(), TimeSpan.FromSeconds(1));
        await using var db = host.OpenDatabase();
        // The stored row holds the new expiry too, so the extension was written to the database
        // and not only to the cache.
        Assert.Equal(after, await db.ExecuteScalarAsync<DateTime>("SELECT ExpiryDate FROM AccessToken WHERE Token = @token", new { token }), TimeSpan.FromSeconds(1));
        // A second extension adds one more period, not the whole span since the token was created.
        (status, body) = await host.SendAsync(HttpMethod.Post, "/token/extend", token: token);
        // Measured from after, not before: with login expiry T, the first extension gives T+60
        // minutes and the second T+120.
        Assert.InRange(body.GetProperty("response").GetProperty("expiryDate").GetDateTime() - after, TimeSpan.FromMinutes(59.9), TimeSpan.FromMinutes(60.1));
        // With no token at all, extend is Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(HttpMethod.Post, "/token/extend")).Status);
    }

    [Fact]
    public async Task LogoutRevokesTheTokenOnEveryProtectedAction()
    {
        var (host, _) = await hosts.GetAsync();
        var token = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "logout")).Body);
        // Used once, so the metadata and the token info are cached.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, Protected, token: token)).Status);
        // Info is also called before logout so its cached copy exists and must be dropped.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{token}")).Status);

        // Logout takes the token in the path and needs no bearer token.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/account/default/logout/{token}")).Status);

        // Every protected action the host lists must now answer 403 with the invalid-token
        // message, so no cached entry still lets the revoked token through.
        foreach (var action in ProtectedActions.List(host))
        {
            var (status, body) = await ProtectedActions.SendAsync(host, action, token: token);
            // The message names the method and path, so a failure points at the route that still
            // accepted the token.
            Assert.True(status == HttpStatusCode.Forbidden, $"{action.Method} {action.Path}: {status}");
            Assert.Equal("Invalid access token", SignInHosts.Message(body));
        }
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{token}")).Status);
        await using var db = host.OpenDatabase();
        // The row is deleted, not just marked, so the count is zero.
        Assert.Equal(0, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM AccessToken WHERE Token = @token", new { token }));
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task SwapAnswersATokenOfTheSameEmailInTheTargetProject(string driver)
    {
        var (host, root) = await hosts.GetAsync(driver);
        var target = SignInHosts.Unique("swap");
        var other = SignInHosts.Unique("noswap");
        // Both projects are new, so only accounts this test creates exist in them.
        foreach (var project in new[] { target, other })
            Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/project", new { name = project }, root)).Status);
        // Only target gets an account with the email the swap looks for; other stays without one.
        var targetAccountId = await SignInHosts.CreateAccountAsync(host, root, target, "admin", SignInHosts.Unique("adm"), "secret-1", "root@example.com");

        // Swap takes the current token in the path and the target project by name, with no bearer
        // token.
        var (status, body) = await host.SendAsync(HttpMethod.Post, $"/account/default/token/{root}/swap/{target}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(targetAccountId, body.GetProperty("response").GetProperty("accountId").GetString());
        Assert.Equal(target, body.GetProperty("response").GetProperty("project").GetString());
        var swapped = SignInHosts.Token(body);
        // Info is asked in the target project's path, where the swapped token belongs.
        var info = (await host.SendAsync(HttpMethod.Get, $"/account/{target}/info/{swapped}")).Body.GetProperty("response");
        Assert.Equal(targetAccountId, info.GetProperty("accountId").GetString());
        // The current token stays valid.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, Protected, token: root)).Status);

        (status, body) = await host.SendAsync(HttpMethod.Post, $"/account/default/token/{root}/swap/{other}");
        // Other holds no account with that email, so the swap is refused with the same message a
        // failed login gives.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Invalid credentials", SignInHosts.Message(body));
        // An unknown source token is refused before any project lookup matters.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(HttpMethod.Post, $"/account/default/token/xtokenunknown/swap/{target}")).Status);
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task GuestAccountsProjectWideAndPerWorkspace(string driver)
    {
        var (host, _) = await hosts.GetAsync(driver);

        // Sent without a token, so the server makes a new project-wide guest.
        var (status, body) = await host.SendAsync(HttpMethod.Get, "/account/default/guest");
        Assert.Equal(HttpStatusCode.OK, status);
        var guest = body.GetProperty("response");
        Assert.Equal("guest", guest.GetProperty("accountType").GetString());
        // The project-wide guest is linked to no workspace.
        Assert.Empty(guest.GetProperty("linkedWorkspaces").EnumerateArray());
        var guestId = guest.GetProperty("accountId").GetString();
        var token = SignInHosts.Token(body);

        // Sending the guest's own token back returns the same account and the same token instead
        // of a new guest.
        var again = (await host.SendAsync(HttpMethod.Get, "/account/default/guest", token: token)).Body.GetProperty("response");
        Assert.Equal(guestId, again.GetProperty("accountId").GetString());
        Assert.Equal(token, again.GetProperty("token").GetProperty("token").GetString());

        (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/workspace/main/guest");
        // The workspace form is a POST naming the workspace in the path.
        Assert.Equal(HttpStatusCode.OK, status);
        var wsGuest = body.GetProperty("response");
        Assert.Equal(["main"], wsGuest.GetProperty("linkedWorkspaces").EnumerateArray().Select(w => w.GetProperty("workspaceName").GetString()));
        var wsToken = SignInHosts.Token(body);
        // Its own token again reuses the workspace guest.
        var wsAgain = (await host.SendAsync(HttpMethod.Post, "/account/default/workspace/main/guest", token: wsToken)).Body.GetProperty("response");
        Assert.Equal(wsGuest.GetProperty("accountId").GetString(), wsAgain.GetProperty("accountId").GetString());
        // The project-wide guest is not linked to the workspace: the workspace form makes a new guest.
        var linked = (await host.SendAsync(HttpMethod.Post, "/account/default/workspace/main/guest", token: token)).Body.GetProperty("response");
        Assert.NotEqual(guestId, linked.GetProperty("accountId").GetString());
        Assert.Equal(["main"], linked.GetProperty("linkedWorkspaces").EnumerateArray().Select(w => w.GetProperty("workspaceName").GetString()));

        // A token of an account that is no guest is refused.
        var root = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "guest")).Body);
        (status, body) = await host.SendAsync(HttpMethod.Get, "/account/default/guest", token: root);
        // Root's token gets 401 with the account-setup message, so the guest route does not hand
        // out tokens for other account types.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Invalid account setup", SignInHosts.Message(body));
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task ExpiredTokenIsRefused(string driver)
    {
        var (host, _) = await hosts.GetAsync(driver);
        var token = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "expired")).Body);
        // The token has not been used yet, so no cached copy holds the old expiry; setting it one
        // minute before now makes it expired in the row that is read next.
        await using (var db = host.OpenDatabase())
            await db.ExecuteAsync("UPDATE AccessToken SET ExpiryDate = @past WHERE Token = @token", new { past = DateTime.Now.AddMinutes(-1), token });

        var (status, body) = await host.SendAsync(HttpMethod.Post, Protected, token: token);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("Access token has expired", SignInHosts.Message(body));
        // Extend cannot revive an expired token, and info and swap refuse it with 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(HttpMethod.Post, "/token/extend", token: token)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{token}")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(HttpMethod.Post, $"/account/default/token/{token}/swap/default")).Status);

        // A new login from the same device renews it.
        var renewed = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "expired")).Body);
        // The new token from the same device is accepted at once.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, Protected, token: renewed)).Status);
    }

    [Fact]
    public async Task CachedTokensAreDroppedWhenTheDeviceLogsInAgain()
    {
        var (host, _) = await hosts.GetAsync();
        var first = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "relogin")).Body);
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, Protected, token: first)).Status);
        // Both calls fill the caches with the first token before it is replaced.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{first}")).Status);

        // Same account and same device as above, so this login replaces the first token.
        var second = SignInHosts.Token((await SignInHosts.LoginAsync(host, "root", ExampleHost.RootPassword, "relogin")).Body);

        Assert.NotEqual(first, second);
        // The first token is refused both as bearer (403) and in info (401), even though it was
        // cached.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(HttpMethod.Post, Protected, token: first)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(HttpMethod.Get, $"/account/default/info/{first}")).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, Protected, token: second)).Status);
    }
}
