/*
 * Checks that a permission map grants an action scope for each requested permission, stopping at
 * the first failure and returning its message.
 */
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Extensions
{
    internal static class PermissionObjectUtils
    {
        public static (bool match, string? message) PermissionMatchesActionScope(this Dictionary<string, string> permissions, string actionScope, params string[] targetPermissions)
        {
            foreach (var targetPermission in targetPermissions)
            {
                if (!permissions.TryGetValue(targetPermission, out var permissionScope)) { return (false, "Permission with the name " + targetPermission + " not found"); }

                if (!permissionScope.IsValidStr()) return (false, "Invalid Access level, missing rights: " + targetPermission);
                if (permissionScope.Length < actionScope.Length) return (false, "Invalid Access level, missing rights: " + targetPermission);
                // Every character of actionScope must occur in the grant, in any order: grant "rw"
                // passes "wr" but not "rd"; an empty target list skips the loop and matches.
                if (!actionScope.All(c => permissionScope.Contains(c, StringComparison.Ordinal))) return (false, "Invalid Access level, missing rights: " + actionScope);
            }
            return (true, "Accepted");
        }
    }
}
