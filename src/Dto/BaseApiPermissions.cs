using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// This class provides permissions to access all default APIs, which this library provides.
/// </summary>
public abstract class BaseApiPermissions
{
    /// <summary>
    /// Each constant equals its property's name through nameof, so renaming a property also renames
    /// the permission claim string it stands for.
    /// </summary>
    public const string PermProjects = nameof(Projects);
    public const string PermAuthStats = nameof(AuthStats);

    public const string PermWorkspaces = nameof(Workspaces);
    public const string PermListWorkspaces = nameof(ListWorkspaces);
    public const string PermAccounts = nameof(Accounts);
    public const string PermApiKeys = nameof(ApiKeys);
    public const string PermAccountState = nameof(AccountState);

    /// <summary>
    /// These two are kept apart from Accounts so that changing permissions or credentials can be
    /// granted separately from general account management.
    /// </summary>
    public const string PermChangeAccountPermissions = nameof(ChangeAccountPermissions);
    public const string PermChangeAccountCredentials = nameof(ChangeAccountCredentials);

    /// <summary>
    /// Grants ability to perform Manage actions for projects, aka create, list, modify and delete projects
    /// </summary>
    public required string Projects { get; set; }

    /// <summary>
    /// Grants ability to perform read actions for authentication statistics
    /// </summary>
    public required string AuthStats { get; set; }

    /// <summary>
    /// Grants ability to perform Manage actions for workspaces, most creation of accounts require workspaces
    /// </summary>
    public required string Workspaces { get; set; }

    /// <summary>
    /// Grants ability to perform read actions for workspaces, aka listing and details page
    /// </summary>
    public required string ListWorkspaces { get; set; }

    /// <summary>
    /// Grants ability to manage accounts, aka create account, modify account, delete account, login, tokens
    /// </summary>
    public required string Accounts { get; set; }

    /// <summary>
    /// Grants ability to read information related to authenticaion, only ApiKeys are suplied through this apis
    /// </summary>
    public required string ApiKeys { get; set; }

    /// <summary>
    /// Grants ability to change account state like activate, deactivate and unlock
    /// </summary>
    public required string AccountState { get; set; }

    /// <summary>
    /// Grants ability to change permissions of account
    /// </summary>
    public required string ChangeAccountPermissions { get; set; }

    /// <summary>
    /// Grants ability to change credentials of account
    /// </summary>
    public required string ChangeAccountCredentials { get; set; }
}
