namespace Jalvavik.Api.Auth.Identity.Entity;

/// <summary>
/// A project together with the type of an account that the looked-up email holds in it.
/// </summary>
internal class ProjectWithAccountTypeEntity : ProjectEntity
{
    /// <summary>
    /// Gets or sets the type of the account, as stored.
    /// </summary>
    public string AccountType { get; set; }
}
