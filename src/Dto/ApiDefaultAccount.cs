using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Data;
using Jalvavik.Core.Extensions;
using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Seed data for the default account, pairing project, account and workspace requests with a
/// permissions object.
/// </summary>
public sealed class ApiDefaultAccount<TPermissions> where TPermissions : BaseApiPermissions
{
    public required ApiProjectRequest Project { get; set; }
    public required ApiCreateAccountRequest Account { get; set; }
    public required ApiWorkspaceRequest Workspace { get; set; }
    /// <summary>
    /// TPermissions must derive from BaseApiPermissions, so each service supplies its own
    /// permission set.
    /// </summary>
    public required TPermissions Permissions { get; set; }
}

/// <summary>
/// The project, root account and optional workspace created on a new database. The workspace is
/// placed in the new project whatever its ProjectId says, and the account is linked to it.
/// </summary>
public sealed class ApiDefaultAccount
{
    public required ApiProjectRequest Project { get; set; }
    public required ApiCreateAccountRequest Account { get; set; }
    public ApiWorkspaceRequest? Workspace { get; set; }
}
