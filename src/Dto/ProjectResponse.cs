/*
 * Project data returned by the project service; all three properties must be set when it is
 * constructed.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto
{
    public sealed class ProjectResponse : BaseApiResponseDto
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public required bool IsActive { get; set; }
    }
}
