using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Account counts of every project and of each of its workspaces.
/// </summary>
public sealed class ApiStatsResponse : BaseApiResponseDto
{
    public required List<ApiProjectStatsResponse> Projects { get; set; }
}
