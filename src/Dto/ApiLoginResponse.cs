/*
 * Login result returned by the auth and guest services. Every property is required, so each object
 * initializer must set all seven.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto
{
    public class ApiLoginResponse : BaseApiResponseDto
    {
        public required string WorkspaceId { get; set; }
        public required string Workspace { get; set; }
        public required string ProjectId { get; set; }
        public required string Project { get; set; }
        public required string Username { get; set; }
        public required string Token { get; set; }
        public required string UserType { get; set; }
    }
}
