/*
 * A permission filter that allows the request when any one listed permission matches the request's
 * action scope.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Extensions;

namespace Jalvavik.Api.Auth.Identity.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class ApiRequireOneOfPermissionAttribute : BaseApiPermissionAttribute
{
    public ApiRequireOneOfPermissionAttribute(params string[] requiredPermissions) : base(requiredPermissions)
    {
    }

    protected override (bool isAllowed, string message) IsAllowedForPermissions(IAuthContextMetaData metaData,
        string[] targetPermissions, string actionScope)
    {
        // Each permission is tested alone and in order, and the first match returns its own
        // message. An empty list skips the loop and denies the request.
        foreach (var requiredPermission in targetPermissions)
        {
            var permissionMatch = PermissionObjectUtils.PermissionMatchesActionScope(metaData.Permissions, actionScope,
                [requiredPermission]);

            if (permissionMatch.match) return (true, permissionMatch.message);
        }

        // The denial names all target permissions, joined by commas.
        return (false, $"Invalid Access level, missing rights {string.Join(',', targetPermissions)}");
    }
}
