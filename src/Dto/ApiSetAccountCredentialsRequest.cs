using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// The new password of an account; it is trimmed before it is stored.
/// </summary>
public class ApiSetAccountCredentialsRequest
{
    [Required]
    [StringLength(255, MinimumLength = 5)]
    public string Password { get; set; }
}
