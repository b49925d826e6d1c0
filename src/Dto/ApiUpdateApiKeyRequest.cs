/*
 * Request body for updating an API key: the alias must be 3 to 255 characters, and the key is
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

public class ApiUpdateApiKeyRequest
{
    [Required]
    [StringLength(255, MinimumLength = 3)]
    public string Alias { get; set; }

    [Required]
    public string ApiKey { get; set; }
}
