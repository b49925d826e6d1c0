using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// An account's permissions in a project. PermissionMask gives for each permission the scopes
/// that could be granted: those the API's actions declare, or else the configured grant.
/// </summary>
public sealed class ApiPermissionResponse : BaseApiResponseDto
{
    public required string AccountId { get; set; }

    public required string ProjectId { get; set; }

    public required Dictionary<string, string> Permissions { get; set; }

    public required Dictionary<string, string> PermissionMask { get; set; }
}
