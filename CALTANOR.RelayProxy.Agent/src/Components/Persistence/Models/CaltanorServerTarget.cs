/*
 * Four server endpoint addresses, each required and validated as a URL by data annotations; as a
 * record, it has value-based equality.
 */
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

public record CaltanorServerTarget
{
    [Required]
    [Url]
    public required string OwinPrivateUri { get; set; }

    [Required]
    [Url]
    public required string OwinPublicUri { get; set; }

    [Required]
    [Url]
    public required string ObjectLoaderUri { get; set; }

    [Required]
    [Url]
    public required string WebConsoleUri { get; set; }
}
