namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A new account together with the names of the workspaces it is linked to once created.
/// </summary>
public class ApiCreateAccountWithLinkRequest : ApiCreateAccountRequest
{
    public string[] Workspaces { get; set; } = [];

    /// <summary>
    /// Copies the login fields, and the password when the account is an
    /// <see cref="ApiCreateAccountRequest"/>; no workspaces gives an account without links.
    /// </summary>
    public static ApiCreateAccountWithLinkRequest FromAccount(ApiAccountRequest account, string[]? workspaces = null) => new()
    {
        Username = account.Username,
        Email = account.Email,
        Phone = account.Phone,
        Password = (account as ApiCreateAccountRequest)?.Password,
        Workspaces = workspaces ?? []
    };
}
