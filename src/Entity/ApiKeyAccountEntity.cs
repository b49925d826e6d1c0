/*
 * Turns an API-key account record into the shared AccountEntity shape, copying its identity,
 * project, key, status and timestamps, and filling the contact fields with null.
 */
using System;

namespace Jalvavik.Api.Auth.Identity.Entity;

internal class ApiKeyAccountEntity
{
    public required string Id { get; set; }
    public required string ProjectId { get; set; }
    public required string ProjectName { get; set; }
    public required string ApiKey { get; set; }

    /// <summary>
    /// Both type values are fixed "api_key" strings with no setter, so initializers cannot change
    /// them.
    /// </summary>
    public string AccountType => "api_key";
    public string CredentialType => "api_key";

    public required bool IsActive { get; set; }
    public required DateTime CreatedAt { get; set; }
    public required DateTime UpdatedAt { get; set; }

    public AccountEntity ToAccountEntity()
    {
        // Email, PhoneNumber and Username are null because this record carries only the key.
        return new AccountEntity
        {
            Id = Id,
            ProjectId = ProjectId,
            ProjectName = ProjectName,
            Email = null,
            PhoneNumber = null,
            Username = null,
            ApiKey = ApiKey,
            AccountType = AccountType,
            CredentialType = CredentialType,
            IsActive = IsActive,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
        };
    }
}
