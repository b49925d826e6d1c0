/*
 * Marks a controller or action with only the ApiToken and ApiKey schemes for the base credentials
 * filter, leaving out OAuth1 and Basic.
 */
using Jalvavik.Api.Auth.Identity.Abstract;

namespace Jalvavik.Api.Auth.Identity.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class ApiTokenAuthFilterAttribute : AuthCredsFilterAttribute
{
    public ApiTokenAuthFilterAttribute()
        : base([ApiAuthScheme.ApiToken, ApiAuthScheme.ApiKey])
    {
    }
}
