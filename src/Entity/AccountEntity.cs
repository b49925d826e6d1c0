namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// Class AccountEntity
/// </summary>
internal class AccountEntity()
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>The id.</value>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the project id.
    /// </summary>
    /// <value>The project id.</value>
    public string ProjectId { get; set; }

    /// <summary>
    /// Gets or sets the project name.
    /// </summary>
    /// <value>The project name.</value>
    public string ProjectName { get; set; }

    /// <summary>
    /// Gets or sets the alias name (the label of an API key).
    /// </summary>
    /// <value>The alias name.</value>
    public string? AliasName { get; set; }

    /// <summary>
    /// Gets or sets the username.
    /// </summary>
    /// <value>The username.</value>
    public string Username { get; set; }

    /// <summary>
    /// Gets or sets the API key.
    /// </summary>
    /// <value>The API key.</value>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the email.
    /// </summary>
    /// <value>The email.</value>
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the phone number.
    /// </summary>
    /// <value>The phone number.</value>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Gets or sets the type of the account.
    /// </summary>
    /// <value>The type of the account.</value>
    public string AccountType { get; set; } = "Standard";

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
