using System.Collections.Concurrent;
using System.Data;
using Example;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dependency;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Services;
using Jalvavik.Api.Core.Controllers;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalvavik.Api.Auth.Identity.Tests;

// The tests' own host: what a host built on the library adds to it (configurator, handlers,
// controllers, a log sink). None of it is the library's.

/// <summary>
/// The test host's parts added to the example host: its own configurator, purge and account
/// lifecycle handlers, controllers on the library's base controllers and a log sink.
/// </summary>
public static class HostParts
{
    public static void Configure(IWebHostBuilder builder) => builder.ConfigureServices(services =>
    {
        services.AddApiAuth<HostConfigurator, ExamplePermissions>();
        services.AddSingleton<HostEvents>();
        services.AddSingleton<IApiProjectPurgeHandler>(sp => new RecordingPurgeHandler("first", sp.GetRequiredService<HostEvents>()));
        services.AddSingleton<IApiProjectPurgeHandler>(sp => new RecordingPurgeHandler("second", sp.GetRequiredService<HostEvents>()));
        services.AddSingleton<IApiAccountLifecycleHandler>(sp => new RecordingLifecycleHandler("first", sp.GetRequiredService<HostEvents>()));
        services.AddSingleton<IApiAccountLifecycleHandler>(sp => new RecordingLifecycleHandler("second", sp.GetRequiredService<HostEvents>()));
        services.AddSingleton<CapturingLoggerProvider>();
        services.AddSingleton<ILoggerProvider>(sp => sp.GetRequiredService<CapturingLoggerProvider>());
        services.RegisterController<HostTokenController>();
        services.RegisterController<HostBasicController>();
        services.RegisterController<HostOAuth1Controller>();
        services.RegisterController<HostXmlController>();
    });
}

/// <summary>
/// The example's settings, with projects named "now-..." purged without delay, a purge check
/// every 200 ms, and the temporary credentials feature off.
/// </summary>
public sealed class HostConfigurator : BaseApiAuthConfigurator<ExamplePermissions>
{
    private readonly ExampleConfigurator _example = new();

    protected override IEnumerable<AuthFeatures> GetAuthFeatures() =>
        Enum.GetValues<AuthFeatures>().Where(f => f != AuthFeatures.TemporaryCredentials);

    public override TimeSpan GetProjectPurgeDelay(string projectName) =>
        projectName.StartsWith("now-") ? TimeSpan.Zero : TimeSpan.FromDays(1);

    public override TimeSpan ProjectPurgeCheckInterval => TimeSpan.FromMilliseconds(200);

    public override UnitOfWorkDriverType DriverType => _example.DriverType;

    public override string ConnectionString => _example.ConnectionString;

    public override int GetTokenExpiryMinutes(string projectName, AuthApiAccountType accountType) =>
        _example.GetTokenExpiryMinutes(projectName, accountType);

    public override int TokenMetaDataCacheExpirySeconds => _example.TokenMetaDataCacheExpirySeconds;

    public override ApiDefaultAccount DefaultAccount => _example.DefaultAccount;

    public override void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<IDbTransaction> options) =>
        _example.ConfigureUnitOfWorkProvider(options);

    public override Dictionary<AuthApiAccountType, Dictionary<string, string>> GetPermissionMap(string projectName) =>
        _example.GetPermissionMap(projectName);
}

/// <summary>What the host's handlers heard, and the project whose purge they refuse.</summary>
public sealed class HostEvents
{
    public ConcurrentQueue<(string Handler, ApiProjectPurgeContext Context)> Purges { get; } = new();

    public ConcurrentQueue<string> AccountEvents { get; } = new();

    public volatile string? FailPurgeOf;
}

public sealed class RecordingPurgeHandler(string name, HostEvents events) : IApiProjectPurgeHandler
{
    public Task PurgeProjectDataAsync(ApiProjectPurgeContext context)
    {
        if (context.ProjectName == events.FailPurgeOf)
            throw new InvalidOperationException($"host data of {context.ProjectName} is locked");
        events.Purges.Enqueue((name, context));
        return Task.CompletedTask;
    }
}

public sealed class RecordingLifecycleHandler(string name, HostEvents events) : IApiAccountLifecycleHandler
{
    public Task OnAccountActivationStateChangedAsync(ApiAccountLifecycleContext context, bool isActive)
    {
        events.AccountEvents.Enqueue($"{name} active={isActive} {context.AccountId}");
        return Task.CompletedTask;
    }

    public Task OnAccountDeletedAsync(ApiAccountLifecycleContext context)
    {
        events.AccountEvents.Enqueue($"{name} deleted {context.AccountId}");
        return Task.CompletedTask;
    }
}

/// <summary>Keeps every log entry with the properties of its scopes.</summary>
public sealed class CapturingLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    public sealed record Entry(string Category, LogLevel Level, string Message, Dictionary<string, object?> Properties);

    private IExternalScopeProvider _scopes = new LoggerExternalScopeProvider();

    public ConcurrentQueue<Entry> Entries { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

    public void Dispose()
    {
    }

    private sealed class Logger(CapturingLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => provider._scopes.Push(state);

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var properties = new Dictionary<string, object?>();
            provider._scopes.ForEachScope((scope, props) =>
            {
                if (scope is IEnumerable<KeyValuePair<string, object?>> pairs)
                    foreach (var (key, value) in pairs)
                        props[key] = value;
            }, properties);
            provider.Entries.Enqueue(new Entry(category, logLevel, formatter(state, exception), properties));
        }
    }
}

/// <summary>
/// Token protected: creates accounts in a batch, and fails after that when asked to.
/// </summary>
public sealed class HostTokenController(IApiAccountService accountService) : BaseTokenProtectedController<AuthContextMetaData>
{
    [HttpPost("batch/{project}")]
    public async Task<IActionResult> Batch(string project, [FromBody] List<ApiCreateAccountRequest> accounts,
        [FromQuery] string? workspace = null, [FromQuery] bool fail = false)
    {
        var result = await accountService.BatchAccountSetupAsync(project, workspace ?? "", AuthApiAccountType.Standard, accounts);
        if (fail)
            throw new ApiFailedException("the host's action failed");
        return result.AsActionResult();
    }
}

public sealed class HostBasicController : BaseBasicAuthProtectedController
{
    [HttpGet("me")]
    public IActionResult Me() => Ok(new { MetaData.AccountId });
}

public sealed class HostOAuth1Controller : BaseOAuth1AuthProtectedController
{
    [HttpGet("me")]
    public IActionResult Me() => Ok(new { MetaData.AccountId });
}

[Route("api/v1/[controller]")]
public sealed class HostXmlController : BaseTokenProtectedXmlController
{
    [HttpGet("me")]
    public IActionResult Me() => Ok(new { MetaData.AccountId });
}
