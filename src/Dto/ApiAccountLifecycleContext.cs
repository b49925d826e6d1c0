namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// The account an account lifecycle event is about, taken before the change; AccountType is the
/// stored type value and OccurredAt is UTC.
/// </summary>
public sealed class ApiAccountLifecycleContext
{
    public required string AccountId { get; init; }

    public required string ProjectName { get; init; }

    public required string AccountType { get; init; }

    public required bool IsApiKey { get; init; }

    public required DateTime OccurredAt { get; init; }
}
