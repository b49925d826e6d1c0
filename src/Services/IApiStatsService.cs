/*
 * Declares one asynchronous call that returns an ApiStatsResponse inside a response wrapper.
 */
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Auth.Identity.Services;

public interface IApiStatsService
{
    Task<IApiResponse<ApiStatsResponse>> ApiGetCountsAsync();
}
