/*
 * Marks a controller or action with the ApiToken, ApiKey and Basic schemes, which it hands to the
 * base credentials filter, leaving out OAuth1.
 */
using Jalvavik.Api.Auth.Identity.Abstract;

namespace Jalvavik.Api.Auth.Identity.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class ApiBasicAuthFilterAttribute : AuthCredsFilterAttribute
{
    public ApiBasicAuthFilterAttribute()
        : base([ApiAuthScheme.ApiToken, ApiAuthScheme.ApiKey, ApiAuthScheme.Basic])
    {
    }
}
