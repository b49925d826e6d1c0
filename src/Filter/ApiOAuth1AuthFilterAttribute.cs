using Jalvavik.Api.Auth.Identity.Abstract;

namespace Jalvavik.Api.Auth.Identity.Filter;

/// <summary>
///     Sets the minimum Api Authorization scheme required for controller or action, Basic will not be accepted
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class ApiOAuth1AuthFilterAttribute : AuthCredsFilterAttribute
{
    /// <summary>
    /// Same as the multi-access set but without Basic.
    /// </summary>
    public ApiOAuth1AuthFilterAttribute()
        : base([ApiAuthScheme.ApiToken, ApiAuthScheme.ApiKey, ApiAuthScheme.OAuth1])
    {
    }
}
