using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Name is unique among projects. Metadata, when given, must be a JSON object; it is stored as
/// JSON text.
/// </summary>
public class ApiProjectRequest
{
    [Required]
    [StringLength(255, MinimumLength = 3)]
    public string Name { get; set; }

    public string? Description { get; set; }

    public JsonElement? Metadata { get; set; }
}
