using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// One page of an account listing. AccountTypes narrows the listing by type name (any case); empty
/// keeps every type the caller may manage. Search is a case-sensitive part of the account's login
/// fields joined together.
/// </summary>
public class ApiGetAccountsRequest
{
    public string[] AccountTypes { get; set; } = [];

    [Range(0, int.MaxValue)]
    public int Begin { get; set; }

    [Range(0, 999)]
    public int Count { get; set; } = 10;

    public string? Search { get; set; }
}
