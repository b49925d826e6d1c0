using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A new account with an optional first password; without one no credential is stored.
/// </summary>
public class ApiCreateAccountRequest : ApiAccountRequest
{
    [StringLength(255, MinimumLength = 5)]
    public string? Password { get; set; }
}
