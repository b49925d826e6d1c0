/*
 * Response describing one workspace link by the workspace's id, name and description, each
 * required when constructed.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

public sealed class ApiWorkspaceLinkResponse : BaseApiResponseDto
{
    public required string WorkspaceId { get; set; }

    public required string WorkspaceName { get; set; }

    public required string WorkspaceDescription { get; set; }
}
