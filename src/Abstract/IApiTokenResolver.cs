using System.Threading.Tasks;
using Jalvavik.Api.Auth.Tokens;

namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// Interface representing an API token resolver.
/// </summary>
public interface IApiTokenResolver
{
    /// <summary>
    /// Asynchronously resolves an API token and returns a tuple containing the auth context meta data and error message.
    /// </summary>
    /// <param name="token">The API token to be resolved.</param>
    /// <returns>A tuple containing the auth context meta data and error message.</returns>
    Task<(IAuthContextMetaData AuthContextMetaData, string ErrorMessage)> ResolveTokenAsync(string token);
}
