/*
 * Settings for an outbound proxy: a required, URL-validated address, with an optional username and
 * password or a flag to use default credentials.
 */
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

public record OutboundProxy
{
    [Required]
    [Url]
    public required Uri ProxyUrl { get; init; }

    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool UseDefaultCredentials { get; init; }
}
