/*
 * Exercises the auth library's access checks over HTTP against running example hosts.
 * ProtectedActions reads the library's controller actions from the MVC action descriptor
 * collection, turns each route template into a callable path, and sends bodiless requests with an
 * optional token. AuditLog captures the formatted log messages that begin with "Audit ".
 * AccessTests takes a host and a root token from the shared SignInHosts fixture. AccessRulesHost
 * starts its own MySql host shaped by AccessConfigurator and logs in root and a standard account
 * "ruler" for AccessRulesTests. Its DisposeAsync must call RestoreFeatures after the host stops,
 * because Configure empties the process-wide feature list.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jalvavik.Api.Auth.Identity.Controllers;
using Jalvavik.Api.Auth.Identity.Filter;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>An action the library serves, with a path made from its route template.</summary>
public sealed record ProtectedAction(string Method, string Path, ControllerActionDescriptor Descriptor)
{
    /// <summary>
    /// Controller type name plus action name, e.g. "ApiAuthController.ApiListWorkspaces". The tests
    /// assert on this form, and it is matched against the names returned by GetExcludedEndpoints.
    /// </summary>
    public string Key => $"{Descriptor.ControllerTypeInfo.Name}.{Descriptor.ActionName}";

    /// <summary>
    /// True when any endpoint metadata item is a BaseApiPermissionAttribute or of a type derived
    /// from it.
    /// </summary>
    public bool HasPermission => Descriptor.EndpointMetadata.OfType<BaseApiPermissionAttribute>().Any();

    /// <summary>
    /// SendAsync never sends a body, so the guest test leaves out actions that bind one.
    /// </summary>
    public bool HasBody => Descriptor.Parameters.Any(p => p.BindingInfo?.BindingSource == BindingSource.Body);
}

/// <summary>
/// List keeps only actions from ApiAuthController's assembly. It drops anonymous ones by exact
/// AllowAnonymousAttribute type unless withAnonymous is set. Single() throws when an action has no
/// HTTP method constraint or more than one, and the ! on ActionConstraints and AttributeRouteInfo
/// throws on conventional routes. The regex replaces each route parameter with a value: "{project}"
/// becomes "default" and any other becomes "x", constraints included. For example,
/// "account/{project}/info/{key:guid}" gives "/account/default/info/x".
/// </summary>
public static class ProtectedActions
{
    /// <summary>The library's actions (anonymous ones only when asked), route values "default" for the project, else "x".</summary>
    public static List<ProtectedAction> List(ExampleHost host, bool withAnonymous = false) =>
        host.Services.GetRequiredService<IActionDescriptorCollectionProvider>().ActionDescriptors.Items
            .OfType<ControllerActionDescriptor>()
            .Where(d => d.ControllerTypeInfo.Assembly == typeof(ApiAuthController).Assembly)
            .Where(d => withAnonymous || !d.EndpointMetadata.Any(m => m.GetType() == typeof(AllowAnonymousAttribute)))
            .Select(d => new ProtectedAction(
                d.ActionConstraints!.OfType<HttpMethodActionConstraint>().Single().HttpMethods.Single(),
                "/" + Regex.Replace(d.AttributeRouteInfo!.Template!, @"\{(\w+)[^}]*\}", m => m.Groups[1].Value == "project" ? "default" : "x"),
                d))
            .ToList();

    /// <summary>
    /// The header is added only when a token is given. An empty response gives a default
    /// JsonElement, whose ValueKind is Undefined. Clone makes the element independent of the
    /// JsonDocument it was parsed from.
    /// </summary>
    public static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(ExampleHost host, ProtectedAction action, string? token = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(action.Method), action.Path);
        if (token != null) request.Headers.Add("x-api-token", token);
        using var response = await host.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }
}

/// <summary>Keeps the audit entries written to the log.</summary>
public sealed class AuditLog : ILoggerProvider
{
    /// <summary>
    /// A concurrent queue, because request threads enqueue while the test reads.
    /// </summary>
    public ConcurrentQueue<string> Entries { get; } = new();

    /// <summary>
    /// Every category shares this provider's queue, and the category name is ignored.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this);

    public void Dispose()
    {
    }

    private sealed class Logger(AuditLog log) : ILogger
    {
        /// <summary>
        /// Scopes are dropped, so properties pushed as scopes never appear in the captured text.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// IsEnabled passes every level to this method. Only the formatted message is kept, and
        /// only when it starts with "Audit ". The tests match substrings of it.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var message = formatter(state, exception);
            if (message.StartsWith("Audit ")) log.Entries.Enqueue(message);
        }
    }
}

/// <summary>Jobs 6 (a call authenticated by API key), 11 (features) and 13 (access checks) on the example host.</summary>
public class AccessTests(SignInHosts hosts) : IClassFixture<SignInHosts>
{
    /// <summary>
    /// With no credentials, /features must answer 200, and every listed name must be an
    /// AuthFeatures name.
    /// </summary>
    [Fact]
    public async Task FeaturesAnswerWithoutCredentials()
    {
        var (host, _) = await hosts.GetAsync();

        var (status, body) = await host.SendAsync(HttpMethod.Get, "/features");

        Assert.Equal(HttpStatusCode.OK, status);
        var features = body.GetProperty("response").GetProperty("features").EnumerateArray().Select(f => f.GetString()).ToHashSet();
        Assert.Superset(Enum.GetNames<AuthFeatures>().ToHashSet(), features!);
    }

    /// <summary>
    /// The two Contains checks keep the loop from passing on an empty or incomplete list. Each
    /// action must return 403 twice: once without a header ("Access creds missing") and once with
    /// an unknown token ("Invalid access token").
    /// </summary>
    [Fact]
    public async Task EveryProtectedActionRefusesMissingOrUnknownCredentials()
    {
        var (host, _) = await hosts.GetAsync();
        var actions = ProtectedActions.List(host);
        Assert.Contains(actions, a => a.Key == "ApiClientLogController.ApiLog");
        Assert.Contains(actions, a => a.Key == "ApiAuthController.ApiExtendTokenExpiry");

        foreach (var action in actions)
        {
            var (status, body) = await ProtectedActions.SendAsync(host, action);
            Assert.True(status == HttpStatusCode.Forbidden, $"{action.Method} {action.Path}: {status}");
            Assert.Equal("Access creds missing", SignInHosts.Message(body));
            (status, body) = await ProtectedActions.SendAsync(host, action, "xtokenunknown");
            Assert.True(status == HttpStatusCode.Forbidden, $"{action.Method} {action.Path}: {status}");
            Assert.Equal("Invalid access token", SignInHosts.Message(body));
        }
    }

    /// <summary>
    /// The audit provider is attached to the running host's logger factory before any request, so
    /// the decisions below are captured. The guest token and account id come from GET
    /// /account/default/guest.
    /// </summary>
    [Fact]
    public async Task CallerLackingTheScopeIsRefusedAndTheDecisionAudited()
    {
        var (host, root) = await hosts.GetAsync();
        var audit = new AuditLog();
        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(audit);
        var (_, guestBody) = await host.SendAsync(HttpMethod.Get, "/account/default/guest");
        var guest = SignInHosts.Token(guestBody);
        var guestId = guestBody.GetProperty("response").GetProperty("accountId").GetString()!;

        // A guest holds no permission: every guarded action (those without a body to validate) refuses it.
        var guarded = ProtectedActions.List(host).Where(a => a.HasPermission && !a.HasBody).ToList();
        Assert.Contains(guarded, a => a.Key == "ApiAuthController.ApiListWorkspaces");
        foreach (var action in guarded)
        {
            var (status, _) = await ProtectedActions.SendAsync(host, action, guest);
            Assert.True(status == HttpStatusCode.Forbidden, $"{action.Method} {action.Path}: {status}");
            // Each Denied entry must name the guest account and the exact path that was sent.
            Assert.Contains(audit.Entries, e => e.Contains("decision Denied") && e.Contains($"account {guestId} (guest)") && e.Contains($"path={action.Path}"));
        }

        // A standard account reads accounts ("R") but the list is a POST, which needs "C".
        var name = SignInHosts.Unique("std");
        await SignInHosts.CreateAccountAsync(host, root, "default", "standard", name, "secret-1");
        var standard = SignInHosts.Token((await SignInHosts.LoginAsync(host, name, "secret-1", "scope")).Body);
        var (listStatus, listBody) = await host.SendAsync(HttpMethod.Post, "/account/default/list", new { begin = 0, count = 10 }, standard);
        Assert.Equal(HttpStatusCode.Forbidden, listStatus);
        // Only C is reported missing, because the account already holds R on Accounts.
        Assert.Equal("Invalid Access level, missing rights: C", SignInHosts.Message(listBody));
        Assert.Contains(audit.Entries, e => e.Contains("permission_decision: decision Denied, reason Invalid Access level, missing rights: C")
                                            && e.Contains("permission Accounts") && e.Contains("action_scope=C"));
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/account/default/list", new { begin = 0, count = 10 }, root)).Status);
        // The audited path is the full route, /api/v1/ApiAuth followed by the path given to
        // host.SendAsync.
        Assert.Contains(audit.Entries, e => e.Contains("decision Allowed") && e.Contains("path=/api/v1/ApiAuth/account/default/list"));
    }

    /// <summary>
    /// A key created by root carries no permissions. A permission-free action (own/targets) still
    /// answers 200 with no targets. info/{key} fails on the missing ApiKeys permission, and an
    /// unknown key gives "Invalid API key". Deactivating the key's account comes last, since it
    /// makes the key unusable. After it, the same call gives "API key is deactivated".
    /// </summary>
    [Fact]
    public async Task ApiKeyAuthenticatesWithItsPermissions()
    {
        var (host, root) = await hosts.GetAsync();
        var (status, body) = await host.SendAsync(HttpMethod.Post, "/apiKey/default/create", new { alias = "access-key" }, root);
        Assert.Equal(HttpStatusCode.OK, status);
        var key = body.GetProperty("response").GetProperty("apiKey").GetString()!;
        var keyId = body.GetProperty("response").GetProperty("accountId").GetString()!;
        // The example's permission map gives API keys no permission.
        Assert.Empty(body.GetProperty("response").GetProperty("permissions").EnumerateObject());

        (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/own/targets", apiKey: key);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Empty(body.GetProperty("response").GetProperty("targetAccountTypes").EnumerateArray());
        (status, body) = await host.SendAsync(HttpMethod.Get, $"/apiKey/default/info/{key}", apiKey: key);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("Permission with the name ApiKeys not found", SignInHosts.Message(body));

        (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/own/targets", apiKey: "xkeyunknown");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("Invalid API key", SignInHosts.Message(body));

        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, $"/account/default/activationState/{keyId}?isActive=false", token: root)).Status);
        (status, body) = await host.SendAsync(HttpMethod.Post, "/account/default/own/targets", apiKey: key);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("API key is deactivated", SignInHosts.Message(body));
    }
}

/// <summary>The example host with the access tests' configurator and controller (<see cref="AccessConfigurator"/>).</summary>
public sealed class AccessRulesHost : IAsyncLifetime
{
    /// <summary>
    /// These three are null until InitializeAsync has run.
    /// </summary>
    public ExampleHost Host { get; private set; } = null!;
    public string Root { get; private set; } = null!;
    public string Standard { get; private set; } = null!;

    /// <summary>
    /// The host is started with AccessConfigurator.Configure, so it has the narrow permission map
    /// and leaves out the two features. "ruler" logs in as a standard account holding Workspaces
    /// "RU".
    /// </summary>
    public async Task InitializeAsync()
    {
        Host = await ExampleHost.StartNewAsync("MySql", AccessConfigurator.Configure);
        Root = await Host.LoginAsync("root", ExampleHost.RootPassword);
        await SignInHosts.CreateAccountAsync(Host, Root, "default", "standard", "ruler", "secret-1");
        Standard = SignInHosts.Token((await SignInHosts.LoginAsync(Host, "ruler", "secret-1", "rules")).Body);
    }

    /// <summary>
    /// The host is disposed first, and then the feature list saved by Configure is put back for
    /// hosts started later.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        AccessConfigurator.RestoreFeatures();
    }
}

/// <summary>The rules the access checks rest on: features left out, the scope of an HTTP method, one-of versus all.</summary>
public class AccessRulesTests(AccessRulesHost rules) : IClassFixture<AccessRulesHost>
{
    /// <summary>
    /// The route prefix the tests expect for AccessRulesController.
    /// </summary>
    private const string Rules = "/api/v1/AccessRules";

    /// <summary>
    /// An empty body gives a null message. A body without a "message" property makes GetProperty
    /// throw.
    /// </summary>
    private async Task<(HttpStatusCode Status, string? Message)> CallAsync(string method, string path, string token)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), Rules + path);
        request.Headers.Add("x-api-token", token);
        using var response = await rules.Host.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? null : JsonDocument.Parse(text).RootElement.GetProperty("message").GetString());
    }

    /// <summary>
    /// Anonymous actions are counted too, and the excluded features must map to exactly 3 actions.
    /// Each must refuse even root with a "Features are disabled: " message. /features must then
    /// list Accounts but neither left-out feature.
    /// </summary>
    [Fact]
    public async Task ActionsOfLeftOutFeaturesAreRefused()
    {
        var leftOut = ApiAuthController.GetExcludedEndpoints(AccessConfigurator.LeftOut).ToHashSet();
        var actions = ProtectedActions.List(rules.Host, withAnonymous: true).Where(a => leftOut.Contains(a.Key)).ToList();
        Assert.Equal(3, actions.Count);

        foreach (var action in actions)
        {
            var (status, body) = await ProtectedActions.SendAsync(rules.Host, action, rules.Root);
            Assert.True(status == HttpStatusCode.Forbidden, $"{action.Method} {action.Path}: {status}");
            Assert.StartsWith("Features are disabled: ", SignInHosts.Message(body));
        }
        var features = (await rules.Host.SendAsync(HttpMethod.Get, "/features")).Body.GetProperty("response").GetProperty("features")
            .EnumerateArray().Select(f => f.GetString()).ToList();
        Assert.DoesNotContain("AuthStats", features);
        Assert.DoesNotContain("GuestAccount", features);
        Assert.Contains("Accounts", features);
    }

    [Fact]
    public async Task ScopeFollowsTheHttpMethod()
    {
        // The standard account holds Workspaces "RU": GET needs R, PATCH U, POST and PUT C, DELETE D.
        foreach (var (method, allowed, scope) in new[] { ("GET", true, "R"), ("PATCH", true, "U"), ("POST", false, "C"), ("PUT", false, "C"), ("DELETE", false, "D") })
        {
            var (status, message) = await CallAsync(method, "/scope", rules.Standard);
            Assert.True((allowed ? HttpStatusCode.OK : HttpStatusCode.Forbidden) == status, $"{method}: {status}");
            if (!allowed) Assert.Equal("Invalid Access level, missing rights: " + scope, message);
            // Root passes every method that has a scope.
            Assert.Equal(HttpStatusCode.OK, (await CallAsync(method, "/scope", rules.Root)).Status);
        }
        // A method with no scope is refused before any permission is weighed, root too.
        Assert.Equal((HttpStatusCode.InternalServerError, "Unexpected HTTP method call"), await CallAsync("OPTIONS", "/scope", rules.Root));
    }

    /// <summary>
    /// The configurator gives API keys Workspaces "R" only. With the key in x-api-key, GET (which
    /// needs R) passes and PATCH (which needs U) is refused.
    /// </summary>
    [Fact]
    public async Task ApiKeyCallsWithThePermissionsItWasGiven()
    {
        var (status, body) = await rules.Host.SendAsync(HttpMethod.Post, "/apiKey/default/create", new { alias = "rules-key" }, rules.Root);
        Assert.Equal(HttpStatusCode.OK, status);
        var key = body.GetProperty("response").GetProperty("apiKey").GetString()!;

        foreach (var (method, expected) in new[] { (HttpMethod.Get, HttpStatusCode.OK), (HttpMethod.Patch, HttpStatusCode.Forbidden) })
        {
            using var request = new HttpRequestMessage(method, Rules + "/scope");
            request.Headers.Add("x-api-key", key);
            Assert.Equal(expected, (await rules.Host.Client.SendAsync(request)).StatusCode);
        }
    }

    /// <summary>
    /// The configurator's example.com rule rejects an other.org address with its own message and a
    /// 400. It does so on create and again on update of an existing account.
    /// </summary>
    [Fact]
    public async Task AccountEmailsAreValidatedByTheConfigurator()
    {
        var (status, body) = await rules.Host.SendAsync(HttpMethod.Post, "/account/default/create?accountType=standard",
            new { username = "mailer", email = "mailer@other.org", password = "secret-2" }, rules.Root);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Only example.com addresses", SignInHosts.Message(body));

        var id = await SignInHosts.CreateAccountAsync(rules.Host, rules.Root, "default", "standard", "mailer", "secret-2", "Mailer@Example.com");
        Assert.Equal(HttpStatusCode.BadRequest, (await rules.Host.SendAsync(HttpMethod.Post, $"/account/default/update/{id}",
            new { username = "mailer", email = "mailer@other.org" }, rules.Root)).Status);
    }

    /// <summary>
    /// /all needs both permissions, and the message names Accounts, the one the standard account
    /// lacks. /one-of passes because Workspaces is held. /one-of-none holds neither, and its
    /// message lists both comma-separated. Root passes /all.
    /// </summary>
    [Fact]
    public async Task OneOfNeedsAnyPermissionAllNeedsEvery()
    {
        var (status, message) = await CallAsync("GET", "/all", rules.Standard);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("Permission with the name Accounts not found", message);
        Assert.Equal(HttpStatusCode.OK, (await CallAsync("GET", "/one-of", rules.Standard)).Status);
        (status, message) = await CallAsync("GET", "/one-of-none", rules.Standard);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("Invalid Access level, missing rights Accounts,ApiKeys", message);
        Assert.Equal(HttpStatusCode.OK, (await CallAsync("GET", "/all", rules.Root)).Status);
    }
}
