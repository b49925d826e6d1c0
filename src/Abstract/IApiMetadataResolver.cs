namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// Turns an access token or API key into the caller's metadata.
/// </summary>
public interface IApiMetadataResolver
{
    /// <summary>
    /// Returns the metadata and a message; the metadata is null when the credential is not valid,
    /// and the message then says why.
    /// </summary>
    Task<(IAuthContextMetaData?, string)> ResolveMetadataAsync(string accessToken);
}
