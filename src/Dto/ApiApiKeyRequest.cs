using System.ComponentModel.DataAnnotations;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A new API key; the key itself is generated, only its optional alias is given.
/// </summary>
public class ApiApiKeyRequest
{
    [StringLength(255, MinimumLength = 3)]
    public string? Alias { get; set; }
}
