using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Permissions to change, by name, each with its scope ("" or R plus any of C, U, D); names left
/// out keep their current scope.
/// </summary>
public class ApiPermissionRequest
{
    [Required]
    public Dictionary<string, string> Permissions { get; set; }
}
