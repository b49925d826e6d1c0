using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// An access token issued to one device of an account, with its expiry.
/// </summary>
public class ApiAccessTokenResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string AccountId { get; set; }

    public required string Device { get; set; }

    public required DateTime ExpiryDate { get; set; }

    public required string Token { get; set; }
}
