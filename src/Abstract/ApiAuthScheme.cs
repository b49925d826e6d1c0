namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// Where a request's credential is read from; an auth filter tries its schemes in the order given.
/// </summary>
public enum ApiAuthScheme
{
    /// <summary>An access token in the x-api-token header.</summary>
    ApiToken,

    /// <summary>An API key in the x-api-key header.</summary>
    ApiKey,

    /// <summary>Basic authorization with an API key's consumer secret.</summary>
    Basic,

    /// <summary>An OAuth1 signature made with an API key.</summary>
    OAuth1
}
