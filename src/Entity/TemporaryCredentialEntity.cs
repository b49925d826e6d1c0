namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// A row of TemporaryCredential: an extra salted password of an account, with a label and an
/// optional expiry (UTC); without ExpiresAt it never expires.
/// </summary>
internal class TemporaryCredentialEntity
{
    public string Id { get; set; }
    public string AccountId { get; set; }
    public string Label { get; set; }
    public string Password { get; set; }
    public string Salt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
