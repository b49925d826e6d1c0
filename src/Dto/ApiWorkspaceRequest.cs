/*
 * Workspace request body checked by data annotations: name and description must be 3 to 255
 * characters, and ProjectId is required and checked by the Uuid attribute.
 */
using Jalvavik.Api.Core.Validation;

using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

public sealed class ApiWorkspaceRequest
{
    [Required]
    [StringLength(255, MinimumLength = 3)]
    public required string Name { get; set; }

    [Required]
    [Uuid]
    public string ProjectId { get; set; }

    [Required]
    [StringLength(255, MinimumLength = 3)]
    public required string Description { get; set; }
}
