using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// AccountCount is the number of accounts in the project; Workspaces holds the per-workspace
/// counts.
/// </summary>
public sealed class ApiProjectStatsResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string Name { get; set; }

    public required bool IsActive { get; set; }

    public required int AccountCount { get; set; }

    public required List<ApiWorkspaceStatsResponse> Workspaces { get; set; }
}
