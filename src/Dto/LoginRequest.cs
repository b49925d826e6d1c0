/*
 * Pseudo-and-password login body; model validation rejects either value when it is missing or
 * outside 5 to 255 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto
{
    public class LoginRequest
    {
        [Required]
        [StringLength(255, MinimumLength = 5)]
        public string Pseudo { get; set; }

        [Required]
        [StringLength(255, MinimumLength = 5)]
        public string Password { get; set; }
    }
}
