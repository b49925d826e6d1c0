using Jalvavik.Api.Core.Abstract;
using System.Text.Json;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A project with its state and its metadata JSON object, null when none is stored.
/// </summary>
public class ApiProjectResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string Name { get; set; }

    public required string? Description { get; set; }

    public required bool IsActive { get; set; }

    public required JsonElement? Metadata { get; set; }
}
