/*
 * Supplies the example host's auth settings to the library's base configurator. Every AuthFeatures
 * value is turned on, and the token lifetimes are fixed at 60. Driver, connection string and root
 * password come from the "Auth" section, which is rebuilt from appsettings.json and environment
 * variables each time Settings is read. ConfigureUnitOfWorkProvider copies DriverType and
 * ConnectionString into the options, so both read the settings again.
 */
using System.Data;
using Jalvavik.Api.Auth.Identity;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;

namespace Example;

/// <summary>
/// The example's configurator: every feature on, the driver and connection string from the "Auth" settings
/// (appsettings.json, or environment variables such as Auth__Driver=PostgreSql).
/// </summary>
public sealed class ExampleConfigurator : BaseApiAuthConfigurator<ExamplePermissions>
{
    /// <summary>
    /// Environment variables are added after the JSON file and so override it; for example
    /// Auth__Driver replaces Auth:Driver.
    /// </summary>
    private static IConfiguration Settings => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddEnvironmentVariables()
        .Build()
        .GetSection("Auth");

    protected override IEnumerable<AuthFeatures> GetAuthFeatures() => Enum.GetValues<AuthFeatures>();

    /// <summary>
    /// Parsing ignores case, and a missing Driver falls back to MySql; a value that names no driver
    /// throws.
    /// </summary>
    public override UnitOfWorkDriverType DriverType => Enum.Parse<UnitOfWorkDriverType>(Settings["Driver"] ?? "MySql", true);

    /// <summary>
    /// Any driver other than PostgreSql reads MySqlConnection; a missing key gives null despite the
    /// null-forgiving operator.
    /// </summary>
    public override string ConnectionString => Settings[DriverType == UnitOfWorkDriverType.PostgreSql ? "PostgreSqlConnection" : "MySqlConnection"]!;

    public override int GetTokenExpiryMinutes(string projectName, AuthApiAccountType accountType) => 60;

    public override int TokenMetaDataCacheExpirySeconds => 60;

    public override ApiDefaultAccount DefaultAccount => new()
    {
        Project = new ApiProjectRequest { Name = "default", Description = "Default project" },
        Account = new ApiCreateAccountRequest { Username = "root", Email = "root@example.com", Password = Settings["RootPassword"]! },
        Workspace = new ApiWorkspaceRequest { Name = "main", Description = "Default workspace" },
    };

    public override void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<IDbTransaction> options)
    {
        options.DriverType = DriverType;
        options.ConnectionString = ConnectionString;
    }

    /// <summary>
    /// The project name is ignored, so every project gets the same map; Standard accounts only get
    /// read scope.
    /// </summary>
    public override Dictionary<AuthApiAccountType, Dictionary<string, string>> GetPermissionMap(string projectName) => new()
    {
        [AuthApiAccountType.Admin] = new()
        {
            ["Workspaces"] = "CRUD", ["ListWorkspaces"] = "R", ["Accounts"] = "CRUD", ["ApiKeys"] = "CRUD",
            ["AccountState"] = "CRUD", ["ChangeAccountPermissions"] = "CRUD", ["ChangeAccountCredentials"] = "CRUD",
        },
        [AuthApiAccountType.Standard] = new() { ["ListWorkspaces"] = "R", ["Accounts"] = "R" },
    };
}
