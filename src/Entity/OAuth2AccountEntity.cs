/*
 * Turns an OAuth2 account record into the shared AccountEntity shape, copying its identity,
 * project, email, status and timestamps, and setting phone, username and API key to null.
 */
using System;

namespace Jalvavik.Api.Auth.Identity.Entity;

internal class OAuth2AccountEntity
{
    public required string Id { get; set; }
    public required string ProjectId { get; set; }
    public required string ProjectName { get; set; }
    public required string Email { get; set; }

    /// <summary>
    /// Both type values are fixed "oauth2" strings with no setter, so initializers cannot change
    /// them.
    /// </summary>
    public string AccountType => "oauth2";
    public string CredentialType => "oauth2";

    public required bool IsActive { get; set; }
    public required DateTime CreatedAt { get; set; }
    public required DateTime UpdatedAt { get; set; }

    public AccountEntity ToAccountEntity()
    {
        // Email is the only contact value copied, so callers can tell the account kinds apart.
        return new AccountEntity
        {
            Id = Id,
            ProjectId = ProjectId,
            ProjectName = ProjectName,
            Email = Email,
            PhoneNumber = null,
            Username = null,
            ApiKey = null,
            AccountType = AccountType,
            CredentialType = CredentialType,
            IsActive = IsActive,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
        };
    }
}
