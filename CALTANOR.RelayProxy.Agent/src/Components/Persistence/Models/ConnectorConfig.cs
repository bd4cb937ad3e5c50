/*
 * Holds everything stored for one tenant connector: enabled state, log level, tenant credentials,
 * a list of targets and an optional server target. ConnectorController looks it up by TenantId,
 * edits it in place and hands it to the host repository when starting.
 */
using CALTANOR.RelayProxy.Connector.Models;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

public class ConnectorConfig
{
    /// <summary>
    /// Defaults to true when constructed directly; AddConnectorAsync sets it to false for newly
    /// registered connectors.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public required string TenantId { get; set; }

    public ConnectorLogLevel LogLevel { get; set; } = ConnectorLogLevel.WARNING;

    /// <summary>
    /// Access- and Refresh-Token for the Tenant
    /// </summary>
    public required TokenCredentials Credentials { get; set; }

    public required List<ConnectorTarget> Targets { get; set; }

    public CaltanorServerTarget? CaltanorServerTarget { get; set; }

    /// <summary>
    /// Explicit copy method, in case we add new properties in the future
    /// </summary>
    public ConnectorConfig Copy()
    {
        // Every nested object is rebuilt, so editing the copy's credentials, targets or server
        // target leaves the original untouched. A null server target stays null.
        return new ConnectorConfig
        {
            TenantId = TenantId,
            Credentials = new TokenCredentials
            {
                AccessToken = Credentials.AccessToken,
                RefreshToken = Credentials.RefreshToken,
                AccessTokenExpiration = Credentials.AccessTokenExpiration,
                RefreshTokenExpiration = Credentials.RefreshTokenExpiration,
                ClientId = Credentials.ClientId,
            },
            Enabled = Enabled,
            LogLevel = LogLevel,
            Targets = Targets
                .Select(x => new ConnectorTarget { Name = x.Name, Url = x.Url, Type = x.Type })
                .ToList(),
            CaltanorServerTarget =
                CaltanorServerTarget is null
                    ? null
                    : new CaltanorServerTarget
                    {
                        OwinPrivateUri = CaltanorServerTarget.OwinPrivateUri,
                        OwinPublicUri = CaltanorServerTarget.OwinPublicUri,
                        ObjectLoaderUri = CaltanorServerTarget.ObjectLoaderUri,
                        WebConsoleUri = CaltanorServerTarget.WebConsoleUri,
                    },
        };
    }
}
