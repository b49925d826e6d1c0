namespace Jalvavik.Api.Auth.Identity.Diagnostics;

/// <summary>
/// How an action's required permissions are checked.
/// </summary>
public enum PermissionRequirementKind
{
    /// <summary>The action requires no permission.</summary>
    None,

    /// <summary>Every listed permission must allow the action's scope.</summary>
    RequireAll,

    /// <summary>One of the listed permissions allowing the action's scope is enough.</summary>
    OneOf
}
