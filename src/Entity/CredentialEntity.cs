namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// Class CredentialEntity
/// </summary>
internal class CredentialEntity()
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>The id.</value>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the account id.
    /// </summary>
    /// <value>The account id.</value>
    public string AccountId { get; set; }

    /// <summary>
    /// Gets or sets the password.
    /// </summary>
    /// <value>The password.</value>
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets the salt.
    /// </summary>
    /// <value>The salt.</value>
    public string Salt { get; set; }

    /// <summary>
    /// Gets or sets the is active.
    /// </summary>
    /// <value>The is active.</value>
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets the created at.
    /// </summary>
    /// <value>The created at.</value>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the updated at.
    /// </summary>
    /// <value>The updated at.</value>
    public DateTime UpdatedAt { get; set; }
}
