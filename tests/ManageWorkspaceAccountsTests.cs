/*
 * Integration tests that drive the workspace-scoped account routes of a running example host over
 * HTTP. They check that an admin can list, create, update, reset credentials, delete, deactivate,
 * set permissions and link accounts only when both the admin and the target sit in the route's
 * project and workspace. A class fixture starts one host on the "MySql" driver and builds shared
 * state once: root's token, a second workspace "side", an admin "wadm" linked to "main", and an
 * account in a second project. Each test makes its own uniquely named targets with root through
 * InMain or InSide, so tests share the host and the admin but not their targets. Refusals are
 * mostly told apart by the constraint name inside the response message, such as SetterHasWorkspace
 * or TargetHasProject.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// One example host on MariaDB with, created through the API: a second workspace "side" in the default
/// project, an admin linked to "main", and a project "other" with a workspace "elsewhere" and an account in it
/// (workspace names are unique across projects in the schema).
/// </summary>
public sealed class WorkspaceAccountsHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Started once in InitializeAsync and shared by every test of the class until DisposeAsync.
    /// </summary>
    public ExampleHost Host { get; private set; } = null!;
    public string RootToken { get; private set; } = null!;
    public string AdminToken { get; private set; } = null!;
    public string AdminId { get; private set; } = null!;
    public string DefaultProjectId { get; private set; } = null!;
    /// <summary>
    /// Id of "outsider", the account in project "other", used as a target outside the default
    /// project.
    /// </summary>
    public string OtherProjectAccountId { get; private set; } = null!;

    /// <summary>
    /// Order matters here: root's token is needed for every later call, the default project id
    /// before "side" can be made, and the admin must exist before it can log in. "main" is never
    /// created here; the admin is linked to the workspace the host already has under that name.
    /// </summary>
    public async Task InitializeAsync()
    {
        Host = await ExampleHost.StartNewAsync("MySql");
        RootToken = await Host.LoginAsync("root", ExampleHost.RootPassword);
        DefaultProjectId = await ProjectIdAsync("default");
        await CreateWorkspaceAsync(DefaultProjectId, "side");
        AdminId = await CreateAsync(RootToken, "/account/default/workspace/main/create?accountType=admin", "wadm", "wadm-pass");
        AdminToken = await Host.LoginAsync("wadm", "wadm-pass");

        // The create response is not read, so the new project's id is fetched by name on the next
        // line.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/project", new { name = "other", description = "second" }, RootToken)).Status);
        await CreateWorkspaceAsync(await ProjectIdAsync("other"), "elsewhere");
        // This create route carries the account type in the path
        // (/account/{project}/{type}/workspace/{name}), unlike the create route above, which takes
        // it as a query parameter.
        OtherProjectAccountId = await CreateAsync(RootToken, "/account/other/standard/workspace/elsewhere", "outsider", "outsider-pass");
    }

    /// <summary>
    /// Reads response.id from the project looked up by name; the null-forgiving operator means a
    /// missing id only surfaces later as a null string.
    /// </summary>
    public async Task<string> ProjectIdAsync(string name) =>
        (await Host.SendAsync(HttpMethod.Get, $"/project/{name}", null, RootToken)).Body.GetProperty("response").GetProperty("id").GetString()!;

    public async Task CreateWorkspaceAsync(string projectId, string name)
    {
        var (status, body) = await Host.SendAsync(HttpMethod.Post, "/workspace", new { name, description = name + " workspace", projectId }, RootToken);
        // The response body is passed as the assertion message, so a failing setup shows the
        // server's answer.
        Assert.True(status == HttpStatusCode.OK, body.ToString());
    }

    /// <summary>Creates an account through the given create path and answers its id.</summary>
    public async Task<string> CreateAsync(string token, string path, string username, string password)
    {
        var (status, body) = await Host.SendAsync(HttpMethod.Post, path, new { username, password }, token);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        // Only the new account's id is kept; callers that need more read the response themselves.
        return body.GetProperty("response").GetProperty("accountId").GetString()!;
    }

    /// <summary>
    /// Runs once after all tests of the class and stops the shared host.
    /// </summary>
    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

/// <summary>Job 5: managing the accounts of a workspace; the setter and the target must both be in the route's project and workspace.</summary>
public class ManageWorkspaceAccountsTests : IClassFixture<WorkspaceAccountsHostFixture>
{
    /// <summary>
    /// The same fixture instance is handed to every test, so accounts created by one test stay in
    /// the database for the others.
    /// </summary>
    private readonly WorkspaceAccountsHostFixture _f;
    private ExampleHost Host => _f.Host;

    public ManageWorkspaceAccountsTests(WorkspaceAccountsHostFixture fixture) => _f = fixture;

    /// <summary>
    /// Puts the token before the optional body so that bodiless calls read shorter; otherwise it
    /// forwards to the host unchanged.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string path, string token, object? body = null) =>
        Host.SendAsync(method, path, body, token);

    /// <summary>
    /// Sends no token and returns the raw status, so tests can expect 401 after a password change,
    /// a delete or a deactivation. The pseudo field takes an email as well as a username.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> Login(string pseudo, string password) =>
        Host.SendAsync(HttpMethod.Post, "/account/default/login", new { pseudo, password, device = "check" });

    /// <summary>
    /// Gives "" when message is JSON null; a response with no message property throws instead.
    /// </summary>
    private static string Message(JsonElement body) => body.GetProperty("message").GetString() ?? "";

    /// <summary>
    /// Returns the workspace names of an account as listed in linkedWorkspaces, in response order.
    /// </summary>
    private static string[] Workspaces(JsonElement account) =>
        account.GetProperty("linkedWorkspaces").EnumerateArray().Select(w => w.GetProperty("workspaceName").GetString()!).ToArray();

    /// <summary>An account of the default project linked to "main" only, made by root.</summary>
    private Task<string> InMain(string username) =>
        _f.CreateAsync(_f.RootToken, "/account/default/workspace/main/create?accountType=standard", username, username + "-pass");

    /// <summary>An account of the default project linked to "side" only, made by root.</summary>
    private Task<string> InSide(string username) =>
        _f.CreateAsync(_f.RootToken, "/account/default/standard/workspace/side", username, username + "-pass");

    /// <summary>
    /// The "ls-" prefix narrows results to the two accounts this test makes, and the count of 999
    /// keeps paging from hiding any of them.
    /// </summary>
    [Fact]
    public async Task ListByWorkspace()
    {
        await InMain("ls-main");
        await InSide("ls-side");

        var (status, body) = await Send(HttpMethod.Post, "/account/default/workspace/main/list", _f.AdminToken, new { search = "ls-", count = 999 });
        Assert.Equal(HttpStatusCode.OK, status);
        // ls-side is linked to "side" only, so the list of "main" holds exactly one account.
        var account = Assert.Single(body.GetProperty("response").EnumerateArray());
        Assert.Equal("ls-main", account.GetProperty("username").GetString());
        Assert.Equal(new[] { "main" }, Workspaces(account));

        // Only a workspace linked to the caller may be listed.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "/account/default/workspace/side/list", _f.AdminToken, new { })).Status);
        (_, body) = await Send(HttpMethod.Post, "/account/default/workspace/main/list", _f.RootToken, new { search = "ls-", count = 999 });
        // Root sees the same single match, and total counts it as one.
        Assert.Equal(1, body.GetProperty("total").GetInt32());
    }

    /// <summary>
    /// The admin creates accounts only in "main", its own workspace; without accountType the create
    /// route makes a standard account, and each new account is linked to the route's workspace
    /// alone.
    /// </summary>
    [Fact]
    public async Task CreateInWorkspace()
    {
        var (status, body) = await Send(HttpMethod.Post, "/account/default/workspace/main/create", _f.AdminToken, new { username = "wc1", password = "wc1-pass" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("standard", body.GetProperty("response").GetProperty("accountType").GetString());
        Assert.Equal(new[] { "main" }, Workspaces(body.GetProperty("response")));
        (status, body) = await Send(HttpMethod.Post, "/account/default/guest/workspace/main", _f.AdminToken, new { username = "wc2", password = "wc2-pass" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("guest", body.GetProperty("response").GetProperty("accountType").GetString());
        Assert.Equal(new[] { "main" }, Workspaces(body.GetProperty("response")));
        // The guest account made by the admin can log in straight away with the password it was
        // given.
        Assert.Equal(HttpStatusCode.OK, (await Login("wc2", "wc2-pass")).Status);

        // The setter must be in the workspace, and in the project.
        (status, body) = await Send(HttpMethod.Post, "/account/default/workspace/side/create", _f.AdminToken, new { username = "wc3" });
        // The admin is linked to "main" only, so creating in "side" fails on SetterHasWorkspace;
        // wc3 is never created, which lets the same name be tried on each following route.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("SetterHasWorkspace", Message(body));
        (status, body) = await Send(HttpMethod.Post, "/account/default/standard/workspace/side", _f.AdminToken, new { username = "wc3" });
        Assert.Contains("SetterHasWorkspace", Message(body));
        (status, body) = await Send(HttpMethod.Post, "/account/other/workspace/main/create", _f.AdminToken, new { username = "wc3" });
        // The route names project "other" while the admin belongs to "default", so the setter
        // fails the project check.
        Assert.Contains("SetterHasProject", Message(body));
        // An admin may not create another admin through the workspace route, although root made
        // wadm through it in the fixture.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/default/workspace/main/create?accountType=admin", _f.AdminToken, new { username = "wc3" })).Status);
        // wc1 already exists from the first create in this test, so the duplicate username gives
        // 409 rather than 400.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(HttpMethod.Post, "/account/default/workspace/main/create", _f.AdminToken, new { username = "wc1" })).Status);
        // An unknown workspace: root passes every constraint, the link then fails.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/default/workspace/nowhere/create", _f.RootToken, new { username = "wc4" })).Status);
    }

    /// <summary>
    /// A credentials change through the workspace route needs the target linked to the route's
    /// workspace as well as the setter.
    /// </summary>
    [Fact]
    public async Task SetCredentialsInWorkspace()
    {
        var id = await InMain("wcred");
        var side = await InSide("wcred-side");

        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/credentials/{id}", _f.AdminToken, new { password = "wcred-new" })).Status);
        // After the change the old password gives 401 and only the new one logs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("wcred", "wcred-pass")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Login("wcred", "wcred-new")).Status);

        var (status, body) = await Send(HttpMethod.Post, $"/account/default/workspace/main/credentials/{side}", _f.AdminToken, new { password = "stolen-pass" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The admin may act in "main", but the target is linked to "side" only, so the target
        // check fails.
        Assert.Contains("TargetHasWorkspace", Message(body));
        (_, body) = await Send(HttpMethod.Post, $"/account/default/workspace/side/credentials/{side}", _f.AdminToken, new { password = "stolen-pass" });
        // Naming "side" in the route moves the failure to the setter, which is not linked there.
        Assert.Contains("SetterHasWorkspace", Message(body));
        // The side account's first password still works, so neither refused request changed it.
        Assert.Equal(HttpStatusCode.OK, (await Login("wcred-side", "wcred-side-pass")).Status);
    }

    [Fact]
    public async Task UpdateInWorkspace()
    {
        var id = await InMain("wupd");

        // The email is sent in mixed case along with a new username.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/update/{id}", _f.AdminToken, new { username = "wupd2", email = "WUpd@Example.com" })).Status);
        // Login with the lowercased email and the old password succeeds, so the email match
        // ignores case and the password is left as it was.
        Assert.Equal(HttpStatusCode.OK, (await Login("wupd@example.com", "wupd-pass")).Status);

        // An account of another project is refused.
        var (status, body) = await Send(HttpMethod.Post, $"/account/default/workspace/main/update/{_f.OtherProjectAccountId}", _f.AdminToken, new { username = "x" });
        // The outsider belongs to project "other", so the target fails the project check even
        // though the setter passes.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("TargetHasProject", Message(body));
        (status, body) = await Send(HttpMethod.Post, $"/account/default/workspace/main/update/{_f.AdminId}", _f.AdminToken, new { username = "x" });
        // The admin updating its own account through this route gets 403, not the 400 of the
        // constraint checks.
        Assert.Equal(HttpStatusCode.Forbidden, status);
    }

    [Fact]
    public async Task DeleteInWorkspace()
    {
        var id = await InMain("wdel");
        var side = await InSide("wdel-side");

        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"/account/default/workspace/main/delete/{id}", _f.AdminToken)).Status);
        // A deleted account can no longer log in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("wdel", "wdel-pass")).Status);

        // A target linked only to "side" cannot be deleted from "main".
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Delete, $"/account/default/workspace/main/delete/{side}", _f.AdminToken)).Status);
        var (status, body) = await Send(HttpMethod.Delete, $"/account/default/workspace/main/delete/{_f.AdminId}", _f.AdminToken);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // Deleting oneself is refused with this exact message.
        Assert.Equal("Account can not delete own", Message(body));
        // The side account survived the refused delete.
        Assert.Equal(HttpStatusCode.OK, (await Login("wdel-side", "wdel-side-pass")).Status);
    }

    [Fact]
    public async Task ActivationStateInWorkspace()
    {
        var id = await InMain("wact");
        var side = await InSide("wact-side");

        // isActive=false blocks login with 401; isActive=true on the next call restores it with
        // the same password.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/activationState/{id}?isActive=false", _f.AdminToken)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("wact", "wact-pass")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/activationState/{id}?isActive=true", _f.AdminToken)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Login("wact", "wact-pass")).Status);

        // Without isActive and with a target outside "main" the call is refused, and the side
        // account still logs in afterwards.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/workspace/main/activationState/{side}", _f.AdminToken)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Login("wact-side", "wact-side-pass")).Status);
    }

    [Fact]
    public async Task SetPermissionsInWorkspace()
    {
        var id = await InMain("wperm");
        var side = await InSide("wperm-side");

        // Permissions are sent as a map from name to a string of rights letters.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/permission/{id}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["Accounts"] = "CR" } })).Status);
        var (_, body) = await Send(HttpMethod.Get, $"/account/default/permission/{id}", _f.RootToken);
        // The stored map also holds ListWorkspaces "R", which the request did not send, and the
        // raw-text comparison fixes the key order too.
        Assert.Equal("""{"ListWorkspaces":"R","Accounts":"CR"}""", body.GetProperty("response").GetProperty("permissions").GetRawText());

        // A grant on Workspaces is refused through the workspace route, while Accounts was
        // accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/workspace/main/permission/{id}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["Workspaces"] = "R" } })).Status);
        // The same Accounts grant is refused for a target linked only to "side".
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/workspace/main/permission/{side}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["Accounts"] = "CR" } })).Status);
        var (status, ownBody) = await Send(HttpMethod.Post, $"/account/default/workspace/main/permission/{_f.AdminId}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["Accounts"] = "R" } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // Changing one's own permissions is refused with this exact message.
        Assert.Equal("Account can not change own permissions", Message(ownBody));
    }

    /// <summary>
    /// Linking to a workspace brings an account into the admin's reach there, and unlinking removes
    /// it again. The attach route does the same as link, but it carries the account type in its
    /// path.
    /// </summary>
    [Fact]
    public async Task LinkUnlinkAndAttach()
    {
        // The account starts linked to "side" only, outside the admin's reach.
        var id = await InSide("wlink");

        // Linked to "main", the account comes into the admin's reach there.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/link/{id}", _f.AdminToken)).Status);
        var (_, body) = await Send(HttpMethod.Post, "/account/default/workspace/main/list", _f.AdminToken, new { search = "wlink" });
        // The workspace list shows only "main" among the account's workspaces, even though its
        // "side" link stays, as the root listing further down confirms.
        Assert.Equal(new[] { "main" }, Workspaces(Assert.Single(body.GetProperty("response").EnumerateArray())));
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/update/{id}", _f.AdminToken, new { username = "wlink" })).Status);
        // Linking again changes nothing.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/link/{id}", _f.AdminToken)).Status);

        // DELETE on the link route unlinks; the update that follows is refused again with 400.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"/account/default/workspace/main/link/{id}", _f.AdminToken)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/workspace/main/update/{id}", _f.AdminToken, new { username = "wlink" })).Status);
        (_, body) = await Send(HttpMethod.Post, "/account/default/list", _f.RootToken, new { search = "wlink" });
        // Root's project-wide list takes the first match of "wlink" and shows "side" still linked
        // after "main" was removed.
        Assert.Equal(new[] { "side" }, Workspaces(body.GetProperty("response")[0]));

        // Attach links the account to "main" again, so the update on the next line is accepted.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/standard/{id}/workspace/main/attach", _f.AdminToken)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/main/update/{id}", _f.AdminToken, new { username = "wlink" })).Status);

        // An unknown workspace and an unknown project in the route both give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/workspace/nowhere/link/{id}", _f.AdminToken)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Delete, $"/account/missing/workspace/main/link/{id}", _f.AdminToken)).Status);

        // A standard account links nothing: its permissions stop it.
        var standardToken = await Host.LoginAsync("wlink", "wlink-pass");
        // The standard account gets 403 on link and on attach, even when it names its own id.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/workspace/main/link/{id}", standardToken)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/standard/{id}/workspace/side/attach", standardToken)).Status);
    }

    /// <summary>
    /// A link to an inactive workspace does not count for the setter: the same update passes while
    /// "napping" is active and fails once it is deactivated.
    /// </summary>
    [Fact]
    public async Task InactiveWorkspaceLinksDoNotCount()
    {
        await _f.CreateWorkspaceAsync(_f.DefaultProjectId, "napping");
        // The workspace id is needed because the activation route is addressed by id, not by name.
        var workspaceId = (await Send(HttpMethod.Get, "/workspace/default/napping", _f.RootToken)).Body.GetProperty("response").GetProperty("id").GetString();
        var id = await _f.CreateAsync(_f.RootToken, "/account/default/standard/workspace/napping", "wnap", "wnap-pass");
        // Root links the shared admin to "napping" so it can act there.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/napping/link/{_f.AdminId}", _f.RootToken)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/workspace/napping/update/{id}", _f.AdminToken, new { username = "wnap" })).Status);

        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/workspace/activationState/{workspaceId}?isActive=false", _f.RootToken)).Status);
        var (status, body) = await Send(HttpMethod.Post, $"/account/default/workspace/napping/update/{id}", _f.AdminToken, new { username = "wnap" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The admin's link still exists, but the setter check fails once the workspace is
        // inactive.
        Assert.Contains("SetterHasWorkspace", Message(body));
        // Removing the admin's "napping" link leaves the shared admin with the same workspaces the
        // other tests expect.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"/account/default/workspace/napping/link/{_f.AdminId}", _f.RootToken)).Status);
    }
}
