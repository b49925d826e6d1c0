using System.Data;
using Example;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dependency;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Controllers;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace Jalvavik.Api.Auth.Identity.Tests;

// The access tests' own host parts: a configurator that leaves features out and gives standard
// accounts a narrow permission map, and a controller guarded by the permission attributes.

/// <summary>
/// The example's settings without the AuthStats and GuestAccount features; standard accounts hold
/// only Workspaces with the scope "RU", API keys Workspaces "R"; emails must be of example.com.
/// </summary>
public sealed class AccessConfigurator : BaseApiAuthConfigurator<ExamplePermissions>
{
    public static readonly AuthFeatures[] LeftOut = [AuthFeatures.AuthStats, AuthFeatures.GuestAccount];

    private readonly ExampleConfigurator _example = new();

    /// <summary>
    /// Adds the configurator and the controller to the example host. The activated features are a
    /// process-wide list that every AddApiAuth appends to, so it is emptied first and this host
    /// serves only this configurator's features; <see cref="RestoreFeatures"/> puts the list back.
    /// </summary>
    public static void Configure(IWebHostBuilder builder) => builder.ConfigureServices(services =>
    {
        _savedFeatures ??= ApiAuthActivatedFeatures.ActivatedFeatures;
        SetFeatures([]);
        services.AddApiAuth<AccessConfigurator, ExamplePermissions>();
        services.RegisterController<AccessRulesController>();
    });

    private static string[]? _savedFeatures;

    public static void RestoreFeatures()
    {
        if (_savedFeatures != null) SetFeatures(_savedFeatures);
        _savedFeatures = null;
    }

    private static void SetFeatures(string[] features) =>
        typeof(ApiAuthActivatedFeatures).GetProperty(nameof(ApiAuthActivatedFeatures.ActivatedFeatures))!.SetValue(null, features);

    protected override IEnumerable<AuthFeatures> GetAuthFeatures() => Enum.GetValues<AuthFeatures>().Except(LeftOut);

    public override UnitOfWorkDriverType DriverType => _example.DriverType;

    public override string ConnectionString => _example.ConnectionString;

    public override int GetTokenExpiryMinutes(string projectName, AuthApiAccountType accountType) => 60;

    public override int TokenMetaDataCacheExpirySeconds => 60;

    public override ApiDefaultAccount DefaultAccount => _example.DefaultAccount;

    public override void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<IDbTransaction> options) =>
        _example.ConfigureUnitOfWorkProvider(options);

    public override Dictionary<AuthApiAccountType, Dictionary<string, string>> GetPermissionMap(string projectName) => new()
    {
        [AuthApiAccountType.Standard] = new() { ["Workspaces"] = "RU" },
        [AuthApiAccountType.ApiKey] = new() { ["Workspaces"] = "R" },
    };

    public override Task<IApiResponseMessage> ValidateAccountEmailAsync(string projectName, string email) =>
        Task.FromResult(email.EndsWith("@example.com")
            ? ApiResponseFactory.Create(ResponseErrorCode.Success)
            : ApiResponseFactory.Create(ResponseErrorCode.ValidationError, "Only example.com addresses"));
}

/// <summary>A host's controller: one permission on every HTTP method, all-of and one-of forms.</summary>
public sealed class AccessRulesController : BaseTokenProtectedController
{
    [AcceptVerbs("GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS", Route = "scope")]
    [ApiRequiredPermission("Workspaces")]
    public IActionResult Scope() => Ok();

    [HttpGet("all")]
    [ApiRequiredPermission("Accounts", "Workspaces")]
    public IActionResult All() => Ok();

    [HttpGet("one-of")]
    [ApiRequireOneOfPermission("Accounts", "Workspaces")]
    public IActionResult OneOf() => Ok();

    [HttpGet("one-of-none")]
    [ApiRequireOneOfPermission("Accounts", "ApiKeys")]
    public IActionResult OneOfNone() => Ok();
}
