/*
 * Response describing a temporary credential. IsExpired compares ExpiresAt with the current UTC
 * time when read, so a null ExpiresAt never counts as expired.
 */
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

public class ApiTemporaryCredentialResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string Label { get; set; }

    public required DateTime? ExpiresAt { get; set; }

    public required DateTime CreatedAt { get; set; }

    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;
}
