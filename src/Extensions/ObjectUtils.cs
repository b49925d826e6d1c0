/*
 * Checks, by reflection, that each named property on a permissions object holds a scope string
 * containing every character of the requested action scope, and returns a success flag with a
 * message.
 */
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Extensions;

static class ObjectUtils
{
    public static (bool, string) PermissionMatchesActionScope(this object permissions, string actionScope, params string[] targetPermissions)
    {
        // Checking stops at the first failing permission, and an empty target list returns
        // accepted.
        foreach (var targetPermission in targetPermissions)
        {
            var property = permissions.GetType().GetProperty(targetPermission);

            if (property == null)
            {
                return (false, $"Permission with the name {targetPermission} not found");
            }

            var scope = property.GetValue(permissions, null)?.ToString() ?? string.Empty;

            if (!scope.IsValidStr())
            {
                return (false, $"Invalid Access level, missing rights: {targetPermission}");
            }

            if (scope.Length < actionScope.Length)
            {
                return (false, $"Invalid Access level, missing rights: {targetPermission}");
            }

            // Matching is per character and ignores order: action scope "rw" passes against "wr"
            // or "rwd" but not "r".
            if (!actionScope.All(c => scope.Contains(c)))
            {
                return (false, $"Invalid Access level, missing rights: {actionScope}");
            }
        }
        return (true, "Accepted");
    }
}
