/*
 * Workspace response with id, owning project id, name, description and active flag; all five must
 * be set in the initializer.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

public sealed class ApiWorkspaceResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string ProjectId { get; set; }

    public required string Name { get; set; }

    public required string Description { get; set; }

    public required bool IsActive { get; set; }
}
