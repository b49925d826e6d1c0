using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A scheduled project purge. Status is "pending", "cancelled" or "completed"; times are UTC.
/// Attempts counts the runs, LastError keeps the last failure of a run.
/// </summary>
public sealed class ApiProjectPurgeResponse : BaseApiResponseDto
{
    public required string Id { get; set; }

    public required string ProjectId { get; set; }

    public required string ProjectName { get; set; }

    public required string Status { get; set; }

    public required string? RequestedByAccountId { get; set; }

    public required DateTime RequestedAt { get; set; }

    public required DateTime PurgeAt { get; set; }

    public required int Attempts { get; set; }

    public required string? LastError { get; set; }

    public required DateTime? CompletedAt { get; set; }
}
