using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// An account as stored: its login fields, its type and state, and the project it belongs to.
/// ApiKey and ApiKeyAlias are set only for API key accounts.
/// </summary>
public class ApiAccountResponse : BaseApiResponseDto
{
    public required string AccountId { get; set; }

    public required AuthApiAccountType AccountType { get; set; }

    public required bool IsActive { get; set; }

    public required string? Email { get; set; }

    public required string? Phone { get; set; }

    public required string? Username { get; set; }

    public required string? ApiKey { get; set; }

    public required string? ApiKeyAlias { get; set; }

    public required string Project { get; set; }

    public required string ProjectId { get; set; }
}
