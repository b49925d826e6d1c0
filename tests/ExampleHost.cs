using System.Data.Common;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>
/// The example host, run in-process on its own new database of the given driver ("MySql" or "PostgreSql").
/// The servers come from TEST_MYSQL / TEST_POSTGRESQL (connection strings without a database), as test.sh sets them up.
/// </summary>
public sealed class ExampleHost : IAsyncDisposable
{
    public const string RootPassword = "root-password";
    public const string Base = "/api/v1/ApiAuth";

    private static readonly string MySqlServer = Environment.GetEnvironmentVariable("TEST_MYSQL") ?? "Server=127.0.0.1;User ID=auth;Password=auth";
    private static readonly string PostgreSqlServer = Environment.GetEnvironmentVariable("TEST_POSTGRESQL") ?? "Host=127.0.0.1;Username=auth;Password=auth";

    public string Driver { get; }
    public string Database { get; }
    private readonly Action<IWebHostBuilder>? _configure;
    private WebApplicationFactory<Program>? _factory;
    private WebApplicationFactory<Program>? _app;

    private ExampleHost(string driver, string database, Action<IWebHostBuilder>? configure)
    {
        Driver = driver;
        Database = database;
        _configure = configure;
    }

    public HttpClient Client { get; private set; } = null!;

    public IServiceProvider Services => _app!.Services;

    /// <summary>
    /// Creates a new database and starts the example host on it; configure, when given, adds the
    /// test's own host parts (services, controllers) to the example's.
    /// </summary>
    public static async Task<ExampleHost> StartNewAsync(string driver, Action<IWebHostBuilder>? configure = null)
    {
        var host = new ExampleHost(driver, "auth_test_" + Guid.NewGuid().ToString("N")[..12], configure);
        await using (var server = OpenServer(driver, null))
            await server.ExecuteAsync($"CREATE DATABASE {host.Database}");
        host.Start();
        return host;
    }

    /// <summary>Starts the host again on the same database.</summary>
    public async Task RestartAsync()
    {
        await _factory!.DisposeAsync();
        Start();
    }

    private void Start()
    {
        Environment.SetEnvironmentVariable("Auth__Driver", Driver);
        Environment.SetEnvironmentVariable(Driver == "MySql" ? "Auth__MySqlConnection" : "Auth__PostgreSqlConnection", ConnectionString(Driver, Database));
        Environment.SetEnvironmentVariable("Auth__RootPassword", RootPassword);
        _factory = new WebApplicationFactory<Program>();
        _app = _configure == null ? _factory : _factory.WithWebHostBuilder(_configure);
        Client = _app.CreateClient();
    }

    private static string ConnectionString(string driver, string? database) =>
        driver == "MySql" ? $"{MySqlServer};Database={database}" : $"{PostgreSqlServer};Database={database ?? "postgres"}";

    private static DbConnection OpenServer(string driver, string? database) => driver == "MySql"
        ? new MySqlConnection(ConnectionString(driver, database))
        : new NpgsqlConnection(ConnectionString(driver, database));

    /// <summary>A connection to the host's database, for looking at what the library stored.</summary>
    public DbConnection OpenDatabase() => OpenServer(Driver, Database);

    /// <summary>Logs in to a project and answers the token.</summary>
    public async Task<string> LoginAsync(string pseudo, string password, string project = "default")
    {
        var response = await Client.PostAsJsonAsync($"{Base}/account/{project}/login", new { pseudo, password, device = "test" });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("response").GetProperty("token").GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Sends a request (body as JSON when given) with an optional access token (x-api-token) or API key
    /// (x-api-key) and answers the status and the JSON body (default when there is none).
    /// </summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, object? body = null,
        string? token = null, string? apiKey = null)
    {
        using var request = new HttpRequestMessage(method, Base + path);
        if (body != null) request.Content = JsonContent.Create(body);
        if (token != null) request.Headers.Add("x-api-token", token);
        if (apiKey != null) request.Headers.Add("x-api-key", apiKey);
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public async ValueTask DisposeAsync()
    {
        if (_factory != null) await _factory.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        MySqlConnection.ClearAllPools();
        await using var server = OpenServer(Driver, null);
        await server.ExecuteAsync($"DROP DATABASE IF EXISTS {Database}");
    }
}
