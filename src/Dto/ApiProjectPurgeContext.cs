namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// What a purge handler gets about the project being purged. AccountIds are read before the
/// project's data is removed, so handlers can still clean up what they keep per account.
/// </summary>
public sealed class ApiProjectPurgeContext
{
    public required string ProjectId { get; init; }

    public required string ProjectName { get; init; }

    public required IReadOnlyList<string> AccountIds { get; init; }
}
