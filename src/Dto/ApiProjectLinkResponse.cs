using Jalvavik.Api.Auth.Identity.Abstract;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A project seen from an account, with the account type that account holds in it.
/// </summary>
public class ApiProjectLinkResponse : ApiProjectResponse
{
    public required AuthApiAccountType AccountType { get; set; }
}
