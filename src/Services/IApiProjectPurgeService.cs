/*
 * The public service requests, cancels and reads a purge for one project. The internal runner
 * fetches due project ids up to a limit, executes each purge and records failures.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

public interface IApiProjectPurgeService
{
    Task<IApiResponse<ApiProjectPurgeResponse>> RequestPurgeAsync(string projectId, string? requestedByAccountId);
    Task<IApiResponse<ApiProjectPurgeResponse>> CancelPurgeAsync(string projectId);
    Task<IApiResponse<ApiProjectPurgeResponse>> GetPurgeAsync(string projectId);
}

# pragma warning disable S2325
internal interface IApiProjectPurgeRunner
{
    Task<IReadOnlyList<string>> GetDuePurgeProjectIdsAsync(int limit);
    /// <summary>
    /// The result of the purge is reported only as a bool.
    /// </summary>
    Task<bool> ExecutePurgeAsync(string projectId);
    Task RecordFailureAsync(string projectId, string error);
}
# pragma warning restore S2325
