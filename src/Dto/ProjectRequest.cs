/*
 * Body for project create and update calls; Name is mandatory.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto
{
    public sealed class ProjectRequest
    {
        [Required]
        public string Name { get; set; }
    }
}
