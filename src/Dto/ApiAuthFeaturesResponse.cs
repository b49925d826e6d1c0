using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// The names of the auth features active in this service instance.
/// </summary>
public sealed class ApiAuthFeaturesResponse : BaseApiResponseDto
{
    public required string[] Features { get; set; }
}
