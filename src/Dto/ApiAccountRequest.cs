using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// The login fields of an account; any of them may be left out, and each one given can serve as the
/// account's pseudo. Lengths follow the Account columns.
/// </summary>
public class ApiAccountRequest
{
    [StringLength(100)]
    public string? Username { get; set; }

    [StringLength(100)]
    public string? Email { get; set; }

    [StringLength(50)]
    public string? Phone { get; set; }
}
