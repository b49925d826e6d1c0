namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// Class AccessTokenEntity
/// </summary>
internal class AccessTokenEntity()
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
    /// Gets or sets the token.
    /// </summary>
    /// <value>The token.</value>
    public string Token { get; set; }

    /// <summary>
    /// Gets or sets the expiry date.
    /// </summary>
    /// <value>The expiry date.</value>
    public DateTime ExpiryDate { get; set; }

    /// <summary>
    /// Gets or sets the device.
    /// </summary>
    /// <value>The device.</value>
    public string Device { get; set; }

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
