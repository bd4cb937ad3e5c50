/*
 * Holds the four endpoints read from the metatool config; each starts as a new instance, so the
 * parser can set members directly.
 */
namespace CALTANOR.RelayProxy.Agent.Components.CaltanorServer;

public class MetatoolPortConfig
{
    public MetatoolEndpoint OwinPrivateEndpoint { get; set; } = new();

    public MetatoolEndpoint OwinPublicEndpoint { get; set; } = new();

    public MetatoolEndpoint ObjectLoaderEndpoint { get; set; } = new();

    public MetatoolEndpoint WebConsoleEndpoint { get; set; } = new();
}

public class MetatoolEndpoint
{
    public const string DEFAULT_HOSTNAME = "localhost";

    public bool UseHttps { get; set; }

    /// <summary>
    /// Zero means unset and is reported by the parser's validation.
    /// </summary>
    public int Port { get; set; }

    public string Hostname { get; set; } = DEFAULT_HOSTNAME;
}
