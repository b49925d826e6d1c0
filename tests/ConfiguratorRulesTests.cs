using System.Data;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Auth.Identity.Extensions;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Provider;
using Xunit;

namespace Jalvavik.Api.Auth.Identity.Tests;

/// <summary>The permission and account-type rules of the configurator, metadata and permission matching.</summary>
public class ConfiguratorRulesTests
{
    /// <summary>
    /// It declares nothing, so its properties are those of BaseApiPermissions; the root test counts
    /// them.
    /// </summary>
    private sealed class RulesPermissions : BaseApiPermissions;

    /// <summary>A host's configurator: standard accounts get a partial map and may manage guests (and, in the map, admins).</summary>
    private sealed class RulesConfigurator : BaseApiAuthConfigurator<RulesPermissions>
    {
        /// <summary>
        /// These tests reach neither a database nor the default account; DefaultAccount throws if
        /// one does.
        /// </summary>
        public override string ConnectionString => "";
        public override UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.MySql;
        public override int GetTokenExpiryMinutes(string projectName, AuthApiAccountType accountType) => 60;
        public override int TokenMetaDataCacheExpirySeconds => 60;
        public override ApiDefaultAccount DefaultAccount => throw new NotSupportedException();
        public override void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions<IDbTransaction> options) { }

        /// <summary>
        /// Only Standard has a map; Projects and AuthStats are absent from it.
        /// </summary>
        public override Dictionary<AuthApiAccountType, Dictionary<string, string>> GetPermissionMap(string projectName) => new()
        {
            [AuthApiAccountType.Standard] = new() { ["Accounts"] = "R", ["Workspaces"] = "CRUD", ["ListWorkspaces"] = "R" },
        };

        /// <summary>
        /// Admin is listed although only root may target admins: GetTargetAccountTypesFor answers
        /// only Guest for Standard.
        /// </summary>
        protected override Dictionary<AuthApiAccountType, AuthApiAccountType[]> GetAccountCreationTargetsMap(string projectName) => new()
        {
            [AuthApiAccountType.Standard] = [AuthApiAccountType.Guest, AuthApiAccountType.Admin],
        };
    }

    private readonly RulesConfigurator _configurator = new();

    [Theory]
    [InlineData("{\"Accounts\":\"RU\",\"Workspaces\":\"CRD\"}", true)]
    [InlineData("{\"accounts\":\"\"}", true)]
    [InlineData("{\"Accounts\":\"CU\"}", false)]
    [InlineData("{\"Accounts\":\"RD\"}", false)]
    [InlineData("{\"Accounts\":\"RX\"}", false)]
    [InlineData("{\"Projects\":\"R\"}", false)]
    [InlineData("[\"Accounts\"]", false)]
    public void PartialPermissionContentChecksNamesAndScopes(string json, bool valid)
    {
        Assert.Equal(valid, _configurator.IsValidPermissionPartialContent(json, "p", AuthApiAccountType.Standard).isValid);
    }

    [Fact]
    public void RootMayHoldEveryPermissionButAdminNotTheRootOnes()
    {
        // Root may hold any permission; Admin may not hold AuthStats.
        Assert.True(_configurator.IsValidPermissionPartialContent("{\"Projects\":\"CRUD\"}", "p", AuthApiAccountType.Root).isValid);
        Assert.False(_configurator.IsValidPermissionPartialContent("{\"AuthStats\":\"R\"}", "p", AuthApiAccountType.Admin).isValid);
    }

    [Fact]
    public void EnrichPermissionContentPrefersOverrideThenStoredThenDefault()
    {
        // Override "accounts" CRUD beats stored Accounts R, stored Workspaces R stays, Projects is
        // dropped as not in the map, and ListWorkspaces comes from the default map.
        var result = _configurator.EnrichPermissionContent(
            "{\"Accounts\":\"R\",\"Workspaces\":\"R\",\"Projects\":\"CRUD\"}", "{\"accounts\":\"CRUD\"}", "p", AuthApiAccountType.Standard);

        Assert.Equal(new Dictionary<string, string> { ["Accounts"] = "CRUD", ["Workspaces"] = "R", ["ListWorkspaces"] = "R" }, result);
        var root = _configurator.GetNewAccountPermissionsForAccount("p", AuthApiAccountType.Root);
        // Root gets one entry per permission property, each with CRUD.
        Assert.Equal(typeof(RulesPermissions).GetProperties().Length, root.Count);
        Assert.All(root.Values, v => Assert.Equal("CRUD", v));
    }

    [Fact]
    public void EvaluateAccountAccessFollowsKindAndMap()
    {
        // Admin may not act on Admin or Root, Standard not on Admin even though the creation map
        // lists it.
        Assert.Throws<ApiForbiddenException>(() => _configurator.EvaluateAccountAccess("p", AuthApiAccountType.Admin, AuthApiAccountType.Admin));
        Assert.Throws<ApiForbiddenException>(() => _configurator.EvaluateAccountAccess("p", AuthApiAccountType.Admin, AuthApiAccountType.Root));
        Assert.Throws<ApiForbiddenException>(() => _configurator.EvaluateAccountAccess("p", AuthApiAccountType.Standard, AuthApiAccountType.Admin));
        Assert.True(_configurator.EvaluateAccountAccess("p", AuthApiAccountType.Root, AuthApiAccountType.Admin));
        Assert.True(_configurator.EvaluateAccountAccess("p", AuthApiAccountType.Admin, AuthApiAccountType.Standard));
        Assert.True(_configurator.EvaluateAccountAccess("p", AuthApiAccountType.Standard, AuthApiAccountType.Guest));
        // Outside the map Standard gets false, not an exception; Guest has no targets.
        Assert.False(_configurator.EvaluateAccountAccess("p", AuthApiAccountType.Standard, AuthApiAccountType.ApiKey));
        Assert.False(_configurator.EvaluateAccountAccess("p", AuthApiAccountType.Guest, AuthApiAccountType.Standard));
    }

    [Fact]
    public void TargetAccountTypesNeverHoldRootAndOnlyRootGetsAdmin()
    {
        var rootTargets = _configurator.GetTargetAccountTypesFor("p", AuthApiAccountType.Root);
        Assert.Contains(AuthApiAccountType.Admin, rootTargets);
        Assert.DoesNotContain(AuthApiAccountType.Root, rootTargets);
        var adminTargets = _configurator.GetTargetAccountTypesFor("p", AuthApiAccountType.Admin);
        Assert.Contains(AuthApiAccountType.Standard, adminTargets);
        Assert.DoesNotContain(AuthApiAccountType.Admin, adminTargets);
        Assert.Equal([AuthApiAccountType.Guest], _configurator.GetTargetAccountTypesFor("p", AuthApiAccountType.Standard));
        Assert.Empty(_configurator.GetTargetAccountTypesFor("p", AuthApiAccountType.Guest));
    }

    /// <summary>
    /// A fixed workspace id and name let ValidateWorkspaceLink be matched by either.
    /// </summary>
    private static AuthContextMetaData MetaData(AuthApiAccountType accountType) => new()
    {
        Permissions = [],
        ProjectId = Guid.NewGuid().ToString(),
        Project = "p",
        AccountId = Guid.NewGuid().ToString(),
        AccountType = accountType,
        LinkedWorkspaces = [new ApiWorkspaceLinkResponse { WorkspaceId = "7a4c2f4e-6f0e-4f59-9d57-0c6f5a3e9b11", WorkspaceName = "main", WorkspaceDescription = "" }],
        LinkedProjects = [],
        Custom = new object(),
    };

    [Fact]
    public void RequireAccountAccessLetsRootAndListedKindsThrough()
    {
        // Root passes with no kinds listed; another kind passes only when listed.
        MetaData(AuthApiAccountType.Root).RequireAccountAccess();
        MetaData(AuthApiAccountType.Admin).RequireAccountAccess(AuthApiAccountType.Admin);
        Assert.Throws<ApiForbiddenException>(() => MetaData(AuthApiAccountType.Admin).RequireAccountAccess());
        Assert.Throws<ApiForbiddenException>(() => MetaData(AuthApiAccountType.Standard).RequireAccountAccess(AuthApiAccountType.Admin));
    }

    [Fact]
    public void ValidateWorkspaceLinkMatchesIdOrName()
    {
        var metaData = MetaData(AuthApiAccountType.Standard);
        Assert.Equal("main", metaData.ValidateWorkspaceLink("7a4c2f4e-6f0e-4f59-9d57-0c6f5a3e9b11").WorkspaceName);
        Assert.Equal("main", metaData.ValidateWorkspaceLink("main").WorkspaceName);
        Assert.Throws<ApiForbiddenException>(() => metaData.ValidateWorkspaceLink(Guid.NewGuid().ToString()));
        Assert.Throws<ApiForbiddenException>(() => metaData.ValidateWorkspaceLink("other"));
        // An empty string matches neither id nor name.
        Assert.Throws<ApiForbiddenException>(() => metaData.ValidateWorkspaceLink(""));
    }

    [Theory]
    [InlineData("CRUD", "D", true)]
    [InlineData("R", "C", false)]
    [InlineData("", "R", false)]
    public void PermissionMatchesActionScopeNeedsEveryLetter(string scope, string actionScope, bool allowed)
    {
        var permissions = new Dictionary<string, string> { ["Accounts"] = scope, ["Workspaces"] = "CRUD" };
        // Item1 is the decision. Both names are checked: Workspaces CRUD covers C, but Accounts R
        // does not, so "R" against "C" is refused.
        Assert.Equal(allowed, permissions.PermissionMatchesActionScope(actionScope, "Workspaces", "Accounts").Item1);
        // A name missing from the dictionary is refused.
        Assert.False(permissions.PermissionMatchesActionScope("R", "Projects").Item1);
    }
}
