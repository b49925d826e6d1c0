using Jalvavik.Api.Auth.Identity.Dto;

namespace Jalvavik.Api.Auth.Identity.Abstract;

/// <summary>
/// Implemented by a host to remove its own data of a project being purged. Handlers run in
/// registration order, in the purge's scope, before the project's auth data is deleted; an
/// exception fails the purge, which is retried on a later run.
/// </summary>
public interface IApiProjectPurgeHandler
{
    Task PurgeProjectDataAsync(ApiProjectPurgeContext context);
}
