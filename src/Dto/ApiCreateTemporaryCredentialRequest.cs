using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A second password for the calling account, named by Label. Without ExpiresAt (UTC) it never
/// expires.
/// </summary>
public class ApiCreateTemporaryCredentialRequest
{
    [Required]
    [StringLength(255, MinimumLength = 3)]
    public string Label { get; set; }

    [Required]
    [StringLength(255, MinimumLength = 5)]
    public string Password { get; set; }

    public DateTime? ExpiresAt { get; set; }
}
