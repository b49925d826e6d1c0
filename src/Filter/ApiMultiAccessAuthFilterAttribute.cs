/*
 * Marks a controller or action with the widest scheme list of these filters, ApiToken, ApiKey,
 * OAuth1 and Basic, which it hands to the base credentials filter.
 */
using Jalvavik.Api.Auth.Identity.Abstract;

namespace Jalvavik.Api.Auth.Identity.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class ApiMultiAccessAuthFilterAttribute : AuthCredsFilterAttribute
{
    public ApiMultiAccessAuthFilterAttribute()
        : base([ApiAuthScheme.ApiToken, ApiAuthScheme.ApiKey, ApiAuthScheme.OAuth1, ApiAuthScheme.Basic])
    {
    }
}
