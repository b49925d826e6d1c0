using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Jalvavik.Api.Auth.Identity.Dto;

/// <summary>
/// A message from a client, written to the service log at the given level (its name, e.g.
/// "Warning", or its number).
/// </summary>
public class ApiClientLogRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter<LogLevel>))]
    public LogLevel Level { get; set; } = LogLevel.Information;

    [Required]
    public string Message { get; set; }
}
