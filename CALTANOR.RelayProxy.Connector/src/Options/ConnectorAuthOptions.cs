/*
 * Holds one required API key setting, enforced by data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Connector.Options;

public class ConnectorAuthOptions
{
    [Required]
    public required string ApiKey { get; set; }
}
