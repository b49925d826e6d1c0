using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A workspace to create in the project named by Project rather than by id; Name and Description
/// have the same 3 to 255 character limit as <see cref="ApiWorkspaceRequest"/>.
/// </summary>
public sealed class ApiProjectWorkspaceRequest
{
    [Required]
    public string Project { get; set; }

    [Required]
    [StringLength(255, MinimumLength = 3)]
    public string Name { get; set; }

    [Required]
    [StringLength(255, MinimumLength = 3)]
    public string Description { get; set; }
}
