/*
 * Runs the account-management API of a started example host through HTTP and checks its status
 * codes, messages and JSON bodies for root, an admin and a standard caller. AccountsHostFixture
 * starts one MariaDB-backed host, logs in root, then creates an admin, a second project and an
 * account in it. xUnit shares that one fixture among all tests of ManageAccountsTests, so every
 * test creates its own uniquely named accounts and never changes the fixture's accounts. The last
 * theory starts a fresh host per database driver, so its row counts depend only on the accounts it
 * makes itself.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// One example host on MariaDB with, created through the API: an admin and a standard account of the
/// default project, and a second project with an account of its own.
/// </summary>
public sealed class AccountsHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Set once in InitializeAsync and then only read by the tests; the ids let tests target root,
    /// the admin and the other project's account directly.
    /// </summary>
    public ExampleHost Host { get; private set; } = null!;
    public string RootToken { get; private set; } = null!;
    public string RootId { get; private set; } = null!;
    public string AdminToken { get; private set; } = null!;
    public string AdminId { get; private set; } = null!;
    public string OtherProjectAccountId { get; private set; } = null!;

    /// <summary>
    /// xUnit awaits this before the first test of the class, and the order of steps matters: root's
    /// token is needed to create the admin, and project "other" must exist before an account can be
    /// created in it.
    /// </summary>
    public async Task InitializeAsync()
    {
        Host = await ExampleHost.StartNewAsync("MySql");
        RootToken = await Host.LoginAsync("root", ExampleHost.RootPassword);
        // Root's own id is read back from the info route of its token, which nests it under
        // response.token.accountId.
        RootId = (await Host.SendAsync(HttpMethod.Get, $"/account/default/info/{RootToken}")).Body
            .GetProperty("response").GetProperty("token").GetProperty("accountId").GetString()!;
        AdminId = await CreateAsync(RootToken, "default", "admin", "adm", "adm-pass");
        AdminToken = await Host.LoginAsync("adm", "adm-pass");
        // Creates the project named "other" that later tests use as a foreign project for the
        // default-project admin.
        Assert.Equal(HttpStatusCode.OK, (await Host.SendAsync(HttpMethod.Post, "/project", new { name = "other", description = "second" }, RootToken)).Status);
        OtherProjectAccountId = await CreateAsync(RootToken, "other", "standard", "outsider", "outsider-pass");
    }

    /// <summary>Creates an account through the query-type route and answers its id.</summary>
    public async Task<string> CreateAsync(string token, string project, string type, string username, string password, string? email = null)
    {
        // The account type travels in the query string here, unlike the route-segment form
        // "/account/{project}/{type}" that other tests use.
        var (status, body) = await Host.SendAsync(HttpMethod.Post, $"/account/{project}/create?accountType={type}",
            new { username, email, password }, token);
        // Passing the body as the failure message shows the server's answer when a setup create is
        // refused.
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        // Only the id is answered; callers needing the token log in separately.
        return body.GetProperty("response").GetProperty("accountId").GetString()!;
    }

    /// <summary>
    /// Runs once after the last test of the class and stops the shared host.
    /// </summary>
    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

/// <summary>Job 4: managing the accounts of a project, as root, as an admin and as a standard account.</summary>
public class ManageAccountsTests : IClassFixture<AccountsHostFixture>
{
    /// <summary>
    /// The one shared fixture instance, so state written by one test stays visible to the others.
    /// </summary>
    private readonly AccountsHostFixture _f;
    private ExampleHost Host => _f.Host;

    public ManageAccountsTests(AccountsHostFixture fixture) => _f = fixture;

    /// <summary>
    /// The token comes before the body here, while Host.SendAsync takes body before token; the
    /// wrapper just reorders them.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string path, string token, object? body = null) =>
        Host.SendAsync(method, path, body, token);

    /// <summary>
    /// Sends the login without a token and answers the raw status and body, so tests can check
    /// refusals; Host.LoginAsync is used where only a token is wanted.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> Login(string pseudo, string password) =>
        Host.SendAsync(HttpMethod.Post, "/account/default/login", new { pseudo, password, device = "check" });

    /// <summary>
    /// A null message string becomes empty, so Assert.Contains reports a plain mismatch.
    /// </summary>
    private static string Message(JsonElement body) => body.GetProperty("message").GetString() ?? "";

    [Fact]
    public async Task CreateByQueryTypeAndByRouteSegment()
    {
        // The type "Standard" is given in mixed case and accepted, and the email carries spaces
        // and capitals to check how it is stored.
        var (status, body) = await Send(HttpMethod.Post, "/account/default/create?accountType=Standard", _f.RootToken,
            new { username = "created1", email = " Created1@Example.COM ", password = "created1-pass" });
        Assert.Equal(HttpStatusCode.OK, status);
        var account = body.GetProperty("response");
        Assert.Equal("standard", account.GetProperty("accountType").GetString());
        Assert.Equal("created1@example.com", account.GetProperty("email").GetString());
        // Default permissions come from the example's map for standard accounts.
        Assert.Equal("""{"ListWorkspaces":"R","Accounts":"R"}""", account.GetProperty("permissions").GetRawText());

        (status, body) = await Send(HttpMethod.Post, "/account/default/guest", _f.RootToken, new { username = "created2", password = "created2-pass" });
        // The route segment "guest" alone picks the type; no accountType query is sent.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("guest", body.GetProperty("response").GetProperty("accountType").GetString());
        // The guest created with a password can log in right away.
        await Host.LoginAsync("created2", "created2-pass");

        // Without a type the first type the caller may manage is taken: admin for root, standard for an admin.
        (status, body) = await Send(HttpMethod.Post, "/account/default/create", _f.RootToken, new { username = "created3" });
        // No password is sent for this account; only the chosen type is checked.
        Assert.Equal("admin", body.GetProperty("response").GetProperty("accountType").GetString());
        (status, body) = await Send(HttpMethod.Post, "/account/default/create", _f.AdminToken, new { username = "created4" });
        // The same request by the admin gives standard, since admins can't manage admins.
        Assert.Equal("standard", body.GetProperty("response").GetProperty("accountType").GetString());
    }

    [Fact]
    public async Task CreateRefusals()
    {
        // Giving "taken" an email lets both the pseudo and the email conflicts below be checked.
        await _f.CreateAsync(_f.RootToken, "default", "standard", "taken", "taken-pass", "taken@example.com");

        // Any one login field already in the project conflicts; the email in another case too.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(HttpMethod.Post, "/account/default/create?accountType=standard", _f.RootToken, new { username = "taken" })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Send(HttpMethod.Post, "/account/default/standard", _f.RootToken, new { username = "fresh", email = "TAKEN@example.com" })).Status);
        // The same pseudo in another project is no conflict.
        await _f.CreateAsync(_f.RootToken, "other", "standard", "taken", "taken-pass");

        // Root is never a type to create; an admin may not create admins; unknown names are refused.
        foreach (var (token, type) in new[] { (_f.RootToken, "root"), (_f.AdminToken, "admin"), (_f.RootToken, "nope") })
        {
            // Each case is sent through the query form and the route-segment form, and both must
            // answer BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/create?accountType={type}", token, new { username = "never" })).Status);
            // For "root" the route becomes "/account/default/root", which is refused like the
            // query form.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/{type}", token, new { username = "never" })).Status);
        }

        // An admin of the default project may not create in another project.
        var (status, body) = await Send(HttpMethod.Post, "/account/other/create", _f.AdminToken, new { username = "never" });
        // The project check on the caller fails before any type is considered, since no type is
        // given.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The message names the failed constraint, here that the setter belongs to the route
        // project.
        Assert.Contains("SetterHasProject", Message(body));

        // An inactive project refuses new accounts on both create routes.
        var (_, project) = await Send(HttpMethod.Post, "/project", _f.RootToken, new { name = "sleeping", description = "off" });
        // The new project's id is needed because the activation route takes an id, while the
        // account routes take the name.
        var projectId = project.GetProperty("response").GetProperty("id").GetString();
        // Without isActive=false this same route would not deactivate the project; the flag is
        // sent explicitly.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/project/activationState/{projectId}?isActive=false", _f.RootToken)).Status);
        // An inactive project answers Forbidden, which differs from an unknown project below.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "/account/sleeping/create?accountType=standard", _f.RootToken, new { username = "never" })).Status);
        // The route-segment create is checked separately because it is a different route.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "/account/sleeping/standard", _f.RootToken, new { username = "never" })).Status);
        // A project name that doesn't exist answers BadRequest rather than Forbidden.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/missing/standard", _f.RootToken, new { username = "never" })).Status);
    }

    [Fact]
    public async Task SetCredentialsReplacesThePassword()
    {
        // Root creates the account so the admin below acts on an account it didn't create.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "creds", "creds-old");

        // The admin may set a standard account's password by id.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/credentials/{id}", _f.AdminToken, new { password = "creds-new" })).Status);
        // The old password stops working as soon as the new one is set.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("creds", "creds-old")).Status);
        // Surrounding spaces in the login password still succeed, so " creds-new " logs in like
        // "creds-new".
        Assert.Equal(HttpStatusCode.OK, (await Login("creds", " creds-new ")).Status);

        // A deactivated password can't be set again; the active one again changes nothing.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Send(HttpMethod.Post, $"/account/default/credentials/{id}", _f.RootToken, new { password = "creds-old" })).Status);
        // Setting the password that is already active answers OK rather than 422.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/credentials/{id}", _f.RootToken, new { password = "creds-new" })).Status);
        // Confirms the repeated set left the active password working.
        Assert.Equal(HttpStatusCode.OK, (await Login("creds", "creds-new")).Status);

        // An admin may not set the password of root or of another admin.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/credentials/{_f.RootId}", _f.AdminToken, new { password = "root-stolen" })).Status);
        // A second admin, so the admin-on-admin refusal isn't confused with acting on oneself.
        var otherAdmin = await _f.CreateAsync(_f.RootToken, "default", "admin", "creds-adm", "creds-adm-pass");
        // Forbidden for a different admin, as for root above.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/credentials/{otherAdmin}", _f.AdminToken, new { password = "adm-stolen" })).Status);
        // The refused change left the second admin's password untouched.
        await Host.LoginAsync("creds-adm", "creds-adm-pass");
    }

    [Fact]
    public async Task OwnCredentials()
    {
        // The id isn't kept; the own-credentials route works from the caller's token alone.
        await _f.CreateAsync(_f.RootToken, "default", "standard", "self", "self-old");
        var token = await Host.LoginAsync("self", "self-old");

        // No permission needed: a standard account changes its own password.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/account/default/own/credentials", token, new { password = "self-new" })).Status);
        // The old password is refused after the change.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("self", "self-old")).Status);
        // The new password logs in.
        Assert.Equal(HttpStatusCode.OK, (await Login("self", "self-new")).Status);
        // The token issued before the change is still accepted here: the request answers 422 for
        // reusing the deactivated password rather than 401.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Send(HttpMethod.Post, "/account/default/own/credentials", token, new { password = "self-old" })).Status);
    }

    [Fact]
    public async Task UpdateAccount()
    {
        // Root creates the account and the admin updates it, as a cross-caller check.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "upd", "upd-pass");

        // Changes username, email and phone in one request; the email again carries spaces and
        // capitals.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/update/{id}", _f.AdminToken,
            new { username = "upd2", email = " Upd2@Example.com ", phone = "+100" })).Status);
        // The list is read as root so nothing is hidden by the admin's limits.
        var (_, list) = await Send(HttpMethod.Post, "/account/default/list", _f.RootToken, new { search = "upd2" });
        // Exactly one account must match "upd2", else Assert.Single fails.
        var account = Assert.Single(list.GetProperty("response").EnumerateArray());
        Assert.Equal("upd2@example.com", account.GetProperty("email").GetString());
        Assert.Equal("+100", account.GetProperty("phone").GetString());
        // The new email logs in even when typed in another case.
        Assert.Equal(HttpStatusCode.OK, (await Login("UPD2@example.com", "upd-pass")).Status);
        // The old username no longer logs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("upd", "upd-pass")).Status);

        // Constraints: the target must be of the route project, the setter too, the id a known UUID.
        var (status, body) = await Send(HttpMethod.Post, $"/account/default/update/{_f.OtherProjectAccountId}", _f.AdminToken, new { username = "x" });
        // The admin and route are both "default", but the target lives in "other".
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The message names the failed constraint, here that the target belongs to the route
        // project.
        Assert.Contains("TargetHasProject", Message(body));
        (status, body) = await Send(HttpMethod.Post, $"/account/other/update/{_f.OtherProjectAccountId}", _f.AdminToken, new { username = "x" });
        // Now the route names "other", which the default-project admin doesn't belong to.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The setter check is the one reported for this request.
        Assert.Contains("SetterHasProject", Message(body));
        (status, body) = await Send(HttpMethod.Post, "/account/default/update/not-an-id", _f.AdminToken, new { username = "x" });
        // A malformed id is refused before any lookup.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // A message fragment tells this case apart from the project refusals.
        Assert.Contains("Invalid target account id", Message(body));
        (status, _) = await Send(HttpMethod.Post, $"/account/default/update/{Guid.NewGuid()}", _f.AdminToken, new { username = "x" });
        // A well-formed but unknown UUID is also BadRequest on this route; the permission route
        // answers NotFound for the same case.
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public async Task SetAccountType()
    {
        // Root creates the account so the admin acts on an account in its manageable set.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "typed", "typed-pass");

        // The new type is given only in the query string; no body is sent.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/accountType/{id}?accountType=guest", _f.AdminToken)).Status);
        // The filter combines a type and a search so only this test's account can match.
        var (_, list) = await Send(HttpMethod.Post, "/account/default/list", _f.RootToken, new { accountTypes = new[] { "guest" }, search = "typed" });
        // Assert.Single also proves that no other account called "typed" is a guest.
        Assert.Equal("guest", Assert.Single(list.GetProperty("response").EnumerateArray()).GetProperty("accountType").GetString());

        // Never root, never a missing type, never one's own; an admin never makes or changes admins.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/accountType/{id}?accountType=root", _f.RootToken)).Status);
        // Leaving out the accountType query is a BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/accountType/{id}", _f.RootToken)).Status);
        // Root changing its own type is Forbidden, not BadRequest, even with a type it may set.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/accountType/{_f.RootId}?accountType=admin", _f.RootToken)).Status);
        // The admin's own id with an unknown type gives Forbidden, not the BadRequest an unknown
        // type gets in CreateRefusals.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/accountType/{_f.AdminId}?accountType=nope", _f.AdminToken)).Status);
        // Targeting a standard account is allowed, but admin as the new type is not, so this is
        // BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/accountType/{id}?accountType=admin", _f.AdminToken)).Status);
        // A separate admin target, so the refusal comes from admin-on-admin rather than acting on
        // oneself.
        var otherAdmin = await _f.CreateAsync(_f.RootToken, "default", "admin", "typed-adm", "typed-adm-pass");
        // Even a downgrade to standard is Forbidden when the target is an admin.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/accountType/{otherAdmin}?accountType=standard", _f.AdminToken)).Status);

        // Root may turn a standard account into an admin.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/accountType/{id}?accountType=admin", _f.RootToken)).Status);
    }

    [Fact]
    public async Task DeleteAccount()
    {
        // The account's token is taken before deletion to check below that it dies with the
        // account.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "doomed", "doomed-pass");
        var token = await Host.LoginAsync("doomed", "doomed-pass");

        // Deletion uses the DELETE method, unlike the POST routes elsewhere.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, $"/account/default/delete/{id}", _f.AdminToken)).Status);
        // The deleted credentials no longer log in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("doomed", "doomed-pass")).Status);
        // Any non-OK status is accepted; the check is only that the old token stops working.
        Assert.NotEqual(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/account/default/own/targets", token)).Status);
        // The list total, not just the returned page, must be zero.
        var (_, list) = await Send(HttpMethod.Post, "/account/default/list", _f.RootToken, new { search = "doomed" });
        // Zero rows means the account is gone from the list, not merely deactivated.
        Assert.Equal(0, list.GetProperty("total").GetInt32());

        // Never one's own; an admin never deletes root.
        var (status, body) = await Send(HttpMethod.Delete, $"/account/default/delete/{_f.AdminId}", _f.AdminToken);
        // The admin deleting itself is refused with an exact message.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // Compared exactly, so this message text is part of the API.
        Assert.Equal("Account can not delete own", Message(body));
        // An admin may not delete root.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Delete, $"/account/default/delete/{_f.RootId}", _f.AdminToken)).Status);
        // Root may not delete itself, the own-account rule applied to root.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Delete, $"/account/default/delete/{_f.RootId}", _f.RootToken)).Status);
    }

    [Fact]
    public async Task ActivationState()
    {
        // The token is taken first so the test can check it is dropped on deactivation.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "sleepy", "sleepy-pass");
        var token = await Host.LoginAsync("sleepy", "sleepy-pass");

        // Without isActive the call deactivates; the account's tokens go at once.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/activationState/{id}", _f.AdminToken)).Status);
        // The token taken before deactivation no longer gets OK.
        Assert.NotEqual(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/account/default/own/targets", token)).Status);
        // Login is refused with a message of its own, not the wrong-password one.
        var (status, body) = await Login("sleepy", "sleepy-pass");
        // A deactivated account answers 401 at login.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        // Compared exactly, so this message text is part of the API.
        Assert.Equal("Account is deactivated", Message(body));

        // isActive=true must be stated explicitly to reactivate.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/activationState/{id}?isActive=true", _f.AdminToken)).Status);
        // The same password works again; only a new login is checked, not the earlier token.
        Assert.Equal(HttpStatusCode.OK, (await Login("sleepy", "sleepy-pass")).Status);

        // An admin may not deactivate root.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/activationState/{_f.RootId}", _f.AdminToken)).Status);
        // A target in another project is BadRequest here, like update.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"/account/default/activationState/{_f.OtherProjectAccountId}", _f.AdminToken)).Status);
    }

    [Fact]
    public async Task ReadAndSetPermissions()
    {
        // A standard account starts from the example map {"ListWorkspaces":"R","Accounts":"R"}, so
        // the merge below is visible.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "perm", "perm-pass");

        // Partial content is merged: names left out keep their scope.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/permission/{id}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["accounts"] = "CRU" } })).Status);
        // The same route read with GET answers the stored permissions.
        var (status, body) = await Send(HttpMethod.Get, $"/account/default/permission/{id}", _f.AdminToken);
        // The admin can read the permissions of a standard account.
        Assert.Equal(HttpStatusCode.OK, status);
        // The reply carries the account id, the stored permissions and the mask.
        var response = body.GetProperty("response");
        // The reply echoes the target account id.
        Assert.Equal(id, response.GetProperty("accountId").GetString());
        // The lowercase "accounts" in the request was stored under "Accounts", and ListWorkspaces
        // kept its "R".
        Assert.Equal("""{"ListWorkspaces":"R","Accounts":"CRU"}""", response.GetProperty("permissions").GetRawText());
        // The mask is the union of the scopes of the actions that need each permission.
        Assert.Equal("CRD", response.GetProperty("permissionMask").GetProperty("Accounts").GetString());

        // Invalid scopes and names the account type doesn't have are refused, nothing stored.
        foreach (var (name, scope, reason) in new[] { ("Accounts", "CU", "Missing 'R'"), ("Accounts", "RD", "Missing 'C'"), ("Accounts", "RX", "CRUD"), ("Projects", "R", "not found in 'standard'") })
        {
            (status, body) = await Send(HttpMethod.Post, $"/account/default/permission/{id}", _f.RootToken,
                new { permissions = new Dictionary<string, string> { [name] = scope } });
            // Each tuple pairs a name and scope with a fragment of the expected refusal message.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            // Checked as a fragment, so only these words of each message are relied on.
            Assert.Contains(reason, Message(body));
        }
        (_, body) = await Send(HttpMethod.Get, $"/account/default/permission/{id}", _f.RootToken);
        // Accounts is still "CRU" after the four refusals, so none of them stored anything.
        Assert.Equal("CRU", body.GetProperty("response").GetProperty("permissions").GetProperty("Accounts").GetString());

        // An admin gets every library permission but Projects and AuthStats; its own it can neither read
        // here (admin can't target admin) nor change.
        (_, body) = await Send(HttpMethod.Get, $"/account/default/permission/{_f.AdminId}", _f.RootToken);
        // This request's body is thrown away; the next assert reads the body of root's GET above.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, $"/account/default/permission/{_f.AdminId}", _f.AdminToken)).Status);
        // Root reads the admin's permissions, and Projects is absent from them.
        Assert.False(body.GetProperty("response").GetProperty("permissions").TryGetProperty("Projects", out _));
        (status, body) = await Send(HttpMethod.Post, $"/account/default/permission/{_f.AdminId}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["Accounts"] = "R" } });
        // The admin can't change its own permissions.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // Compared exactly, so this message text is part of the API.
        Assert.Equal("Account can not change own permissions", Message(body));
        // An admin can't write root's permissions either.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, $"/account/default/permission/{_f.RootId}", _f.AdminToken,
            new { permissions = new Dictionary<string, string> { ["Accounts"] = "R" } })).Status);
        // Nor read them.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, $"/account/default/permission/{_f.RootId}", _f.AdminToken)).Status);
        // An unknown UUID is NotFound on this route, unlike the BadRequest the update route
        // answers.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, $"/account/default/permission/{Guid.NewGuid()}", _f.RootToken)).Status);
        // An account of another project is NotFound here, while activationState answers BadRequest
        // for it.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, $"/account/default/permission/{_f.OtherProjectAccountId}", _f.RootToken)).Status);
    }

    [Fact]
    public async Task OwnTargetTypes()
    {
        // The id isn't needed; only this account's token is used.
        await _f.CreateAsync(_f.RootToken, "default", "standard", "targets", "targets-pass");
        // A standard account's token, to compare against root and the admin.
        var standardToken = await Host.LoginAsync("targets", "targets-pass");

        // Local helper: asserts OK and answers the target type names in the order the server lists
        // them.
        async Task<string[]> Targets(string token)
        {
            // POST with no body; the route works from the caller's token alone.
            var (status, body) = await Send(HttpMethod.Post, "/account/default/own/targets", token);
            Assert.Equal(HttpStatusCode.OK, status);
            // Each array item is read as a string, so any other JSON kind would fail here.
            return body.GetProperty("response").GetProperty("targetAccountTypes").EnumerateArray().Select(t => t.GetString()!).ToArray();
        }

        // Assert.Equal on arrays compares in order, so this order is also checked.
        Assert.Equal(new[] { "admin", "standard", "api_key", "oauth2", "2fa", "guest" }, await Targets(_f.RootToken));
        // The admin's list is root's without "admin".
        Assert.Equal(new[] { "standard", "api_key", "oauth2", "2fa", "guest" }, await Targets(_f.AdminToken));
        // A standard account gets an empty list, not an error.
        Assert.Empty(await Targets(standardToken));
    }

    [Fact]
    public async Task StandardAccountManagesNothing()
    {
        // The account whose permissions are widened below.
        var id = await _f.CreateAsync(_f.RootToken, "default", "standard", "plain", "plain-pass");
        // A peer of the same type, as a target.
        var peer = await _f.CreateAsync(_f.RootToken, "default", "standard", "plain-peer", "plain-peer-pass");
        // The standard account's own token.
        var token = await Host.LoginAsync("plain", "plain-pass");

        // With the example's "Accounts": "R", every POST on accounts is refused by the permission itself.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "/account/default/list", token, new { })).Status);
        // The GET on the permission route is refused by the permission as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, $"/account/default/permission/{peer}", token)).Status);

        // Given "CR" it gets past the permission, but it manages no account type, not even its own.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"/account/default/permission/{id}", _f.RootToken,
            new { permissions = new Dictionary<string, string> { ["Accounts"] = "CR" } })).Status);
        // Once past the permission, the list is refused as BadRequest because no type is left to
        // list.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/default/list", token, new { })).Status);
        // Create without a type finds no manageable type, and so is BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/default/create", token, new { username = "never" })).Status);
        // A peer of the same type is refused as Forbidden.
        var (status, body) = await Send(HttpMethod.Post, $"/account/default/update/{peer}", token, new { username = "x" });
        // Forbidden here, not the BadRequest of list and create.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // The message says the setter's type is the same as the target's.
        Assert.Contains("same as target", Message(body));
        (status, body) = await Send(HttpMethod.Post, $"/account/default/update/{_f.AdminId}", token, new { username = "x" });
        // An admin target gives Forbidden too.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // The message names only root as able to act on an admin.
        Assert.Contains("Only Root", Message(body));
    }

    [Fact]
    public async Task ListFiltersByTypeAndRefusesWhatTheCallerCannotManage()
    {
        // A guest and an admin with the shared "listed" prefix, so the search isolates them.
        await _f.CreateAsync(_f.RootToken, "default", "guest", "listed-guest", "listed-pass");
        // Both types are needed to show what the admin's filter drops.
        await _f.CreateAsync(_f.RootToken, "default", "admin", "listed-admin", "listed-pass");

        // Local helper: asserts OK and answers the type of each returned account.
        async Task<string[]> Types(string token, object request)
        {
            // The list is POST with a JSON request, not GET.
            var (status, body) = await Send(HttpMethod.Post, "/account/default/list", token, request);
            // Any refusal fails inside the helper.
            Assert.Equal(HttpStatusCode.OK, status);
            // Only the types are kept, so tests compare type sets.
            return body.GetProperty("response").EnumerateArray().Select(a => a.GetProperty("accountType").GetString()!).ToArray();
        }

        // "GUEST" in capitals still selects guests; count 999 is accepted.
        Assert.Equal(new[] { "guest" }, await Types(_f.RootToken, new { accountTypes = new[] { "GUEST" }, search = "listed", count = 999 }));
        // Sorted with Order() because the list order isn't part of this check.
        Assert.Equal(new[] { "admin", "guest" }, (await Types(_f.RootToken, new { search = "listed", count = 999 })).Order().ToArray());
        // An admin never sees admins (nor root), the types it can't manage drop out of the filter.
        Assert.Equal(new[] { "guest" }, await Types(_f.AdminToken, new { accountTypes = new[] { "admin", "guest" }, search = "listed", count = 999 }));
        // Root doesn't see itself in the list.
        Assert.DoesNotContain("root", await Types(_f.RootToken, new { count = 999 }));
        // When every requested type drops out, the list is refused rather than answering empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/default/list", _f.AdminToken, new { accountTypes = new[] { "admin" } })).Status);
        // count 1000 is refused while 999 passes above.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/default/list", _f.RootToken, new { count = 1000 })).Status);
        // An unknown project name is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/account/missing/list", _f.RootToken, new { })).Status);
    }

    /// <summary>The list SQL (type IN clause, link join), paging, search and the case-insensitive email match, on both databases.</summary>
    [Theory]
    [InlineData("MySql")]
    [InlineData("PostgreSql")]
    public async Task ListSearchPagingAndEmailOnBothDatabases(string driver)
    {
        // Each driver gets its own host, disposed at the end of the test by await using, so counts
        // start from the example's seed only.
        await using var host = await ExampleHost.StartNewAsync(driver);
        // The root token of this host, not the shared fixture's.
        var root = await host.LoginAsync("root", ExampleHost.RootPassword);
        // Three standard accounts paged1..paged3 with capitalized emails.
        foreach (var n in new[] { 1, 2, 3 })
            Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/account/default/standard",
                new { username = $"paged{n}", email = $"Paged{n}@Example.com", password = "paged-pass" }, root)).Status);
        // A guest without email or password, a fourth match for "paged".
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/account/default/create?accountType=guest", new { username = "pagedguest" }, root)).Status);

        // begin=1 and count=1 return one row while total still counts all three standard matches.
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/list", new { accountTypes = new[] { "standard" }, search = "paged", begin = 1, count = 1 }, root);
        // The filtered, paged query succeeds.
        Assert.Equal(HttpStatusCode.OK, status);
        // The total counts every match, not just the page.
        Assert.Equal(3, body.GetProperty("total").GetInt32());
        // The reply echoes the begin offset.
        Assert.Equal(1, body.GetProperty("begin").GetInt32());
        // count=1 limits the page to one row.
        Assert.Single(body.GetProperty("response").EnumerateArray());
        (_, body) = await host.SendAsync(HttpMethod.Post, "/account/default/list", new { search = "paged", begin = 2, count = 10 }, root);
        // Without a type filter the guest also matches, so total is 4.
        Assert.Equal(4, body.GetProperty("total").GetInt32());
        // With begin 2 of 4 matches, two rows remain, consistent with begin being a zero-based
        // offset.
        Assert.Equal(2, body.GetProperty("response").GetArrayLength());
        // The search is case-sensitive on the stored (lowercased) email.
        (_, body) = await host.SendAsync(HttpMethod.Post, "/account/default/list", new { search = "paged2@example" }, root);
        // A lowercase fragment of the stored email finds exactly one account.
        Assert.Equal(1, body.GetProperty("total").GetInt32());
        (_, body) = await host.SendAsync(HttpMethod.Post, "/account/default/list", new { search = "PAGED" }, root);
        // "PAGED" finds nothing, so the search over usernames is case-sensitive too.
        Assert.Equal(0, body.GetProperty("total").GetInt32());

        // The email matches in any case, at login and as a conflict.
        await host.LoginAsync("PAGED1@example.COM", "paged-pass");
        Assert.Equal(HttpStatusCode.Conflict, (await host.SendAsync(HttpMethod.Post, "/account/default/standard", new { username = "other", email = "paged3@EXAMPLE.com" }, root)).Status);

        // Writes with timestamps: update and new credentials.
        var id = (await host.SendAsync(HttpMethod.Post, "/account/default/list", new { search = "paged2" }, root)).Body
            .GetProperty("response")[0].GetProperty("accountId").GetString();
        // The username is sent unchanged so only the email really moves.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/account/default/update/{id}", new { username = "paged2", email = "Moved@Example.com" }, root)).Status);
        // Sets a new password on the same account.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/account/default/credentials/{id}", new { password = "moved-pass" }, root)).Status);
        // Logs in with the new email in another case and the new password together, proving both
        // writes.
        await host.LoginAsync("moved@EXAMPLE.com", "moved-pass");
    }
}
