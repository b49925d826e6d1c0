using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// Login by pseudo (username, email or phone) and password. Device names the token: a second
/// login from the same device replaces that device's token.
/// </summary>
public class ApiPseudoLoginRequest
{
    [Required]
    [StringLength(255)]
    public string Pseudo { get; set; }

    [Required]
    [StringLength(255)]
    public string Password { get; set; }

    [Required]
    [StringLength(255)]
    public string Device { get; set; }
}
