/*
 * Per-workspace statistics response with id, name, active flag and the workspace's account count.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

public sealed class ApiWorkspaceStatsResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string Name { get; set; }

    public required bool IsActive { get; set; }

    public required int AccountCount { get; set; }
}
