/*
 * A permission filter that hands the whole list to
 * PermissionObjectUtils.PermissionMatchesActionScope in one call.
 */
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Extensions;

namespace Jalvavik.Api.Auth.Identity.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class ApiRequiredPermissionAttribute : BaseApiPermissionAttribute
{
    public ApiRequiredPermissionAttribute(params string[] requiredPermissions) : base(requiredPermissions)
    {
    }

    protected override (bool isAllowed, string message) IsAllowedForPermissions(IAuthContextMetaData metaData,
        string[] targetPermissions, string actionScope)
    {
        // Unlike the one-of filter, the permissions are not tried one by one, and the utility
        // decides how the list is combined.
        return PermissionObjectUtils.PermissionMatchesActionScope(metaData.Permissions, actionScope,
            targetPermissions);
    }
}
